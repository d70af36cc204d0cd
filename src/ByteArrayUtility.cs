using System;

namespace MailMill {
/// <summary>
/// Finds, escapes, encloses byte arrays.
/// </summary>
internal sealed class ByteArrayUtility {

  /// <summary>
  /// Finds a byte in an array.
  /// </summary>
  /// <param name="source">Array to search in.</param>
  /// <param name="value">Byte to search.</param>
  /// <returns>The +ive 0-based index of the first occurrence of <paramref name="value"/> or -1.</returns>
  /// <exception cref="NullReferenceException">Thrown if <paramref name="source"/> is null.</exception>
  internal static long Find(byte[] source, byte value) {
    // Scans the whole array by 64-bit index, so arrays longer than int.MaxValue are searched too;
    // an empty array returns -1.
    long lCount	= source.LongLength;
    for (long l = 0; l < lCount; l++) {
      if (value == source[l])
        return l;
    } // for (long l = 0; l < lCount; l++)

    return -1;
  }
  
  
  /// <summary>
  /// Reverse finds a byte in an array.
  /// </summary>
  /// <param name="source">Array to search in.</param>
  /// <param name="value">Byte to search.</param>
  /// <returns>The +ive 0-based index of the last occurrence of <paramref name="value"/> or -1.</returns>
  /// <exception cref="NullReferenceException">Thrown if <paramref name="source"/> is null.</exception>
  internal static long ReverseFind(byte[] source, byte value) {
    long l = source.LongLength;
    // Post-decrement tests the old count, so the body sees indexes count-1 down to 0 and an empty
    // array never enters the loop.
    while (l-- > 0) {
      if (value == source[l])
        return l;
    } // while (l-- > 0)

    return -1;
  }
  
  
  /// <summary>
  /// Finds an array of bytes within another array of bytes.
  /// </summary>
  /// <param name="source">Array to search in.</param>
  /// <param name="value">Array to search.</param>
  /// <returns>The index of the first occurrence of <paramref name="value"/> in
  ///          <paramref name="source"/> or -1 if not found.</returns>
  /// <exception cref="NullReferenceException">Thrown if either <paramref name="source"/> or <paramref name="value"/> is null.</exception>
  internal static long Find(byte[] source, byte[] value) {
    long lCount1      = source.LongLength;
    long lCount2      = value.LongLength;
    long n            = 0;
    long l  = 0;
    
    if (lCount2 > lCount1)
      return -1;

    // A start is tried only while at least lCount2 bytes remain, so the inner match never runs
    // past the end; an empty value matches at 0.
    while (l < lCount1 && lCount1 - l >= lCount2) {
      n = 0;
      for (long m = l; m < lCount1 && n < lCount2 && source[m] == value[n]; m++, n++)
        ;

      if (n == lCount2)
        return l;
      l++;
    } // while (l < lCount1 && lCount1 - l >= lCount2)

    return -1;  
  }
  
  
  /// <summary>
  /// Reverse finds an array of bytes within another array of bytes.
  /// </summary>
  /// <param name="source">Array to search in.</param>
  /// <param name="value">Array to search.</param>
  /// <returns>The index of the last occurrence of <paramref name="value"/> in
  ///          <paramref name="source"/> or -1 if not found.</returns>
  /// <exception cref="NullReferenceException">Thrown if either <paramref name="source"/> or <paramref name="value"/> is null.</exception>
  internal static long ReverseFind(byte[] source, byte[] value) {
    long lCount1      = source.LongLength;
    long lCount2      = value.LongLength;
    long l            = 0;
    
    if (lCount2 > lCount1)
      return -1;

    // One past the last possible start so the post-decrement in the loop tests it first; e.g.
    // source 10, value 3 gives starts 7 down to 0.
    long lStart = lCount1 - lCount2 + 1;
    while (lStart-- > 0) {
      l = 0;
      for (long m = lStart; m < lCount1 && l < lCount2 && source[m] == value[l]; m++, l++)
        ;

      // Only a full-length match counts; a partial run stops the inner loop early with l below
      // lCount2.
      if (l == lCount2)
        return lStart;
    } // while (lStart-- > 0)

    return -1;
  }
  
  
  /// <summary>
  /// Escapes <paramref name="escape"/> chars and backslashes with a backslash.
  /// </summary>
  /// <param name="source">Array to search in.</param>
	/// <param name="begin">Position within source to begin escaping.</param>
	/// <param name="count">Number of bytes from <paramref name="begin"/> to escape.</param>
  /// <param name="escape">An array of additional chars to escape.</param>
  /// <exception cref="NullReferenceException">Thrown if either <paramref name="source"/> or <paramref name="escape"/> is null.</exception>
	internal static byte[] Escape(byte[] source, int begin, int count, byte[] escape) {
    int     iEnd      = begin + count;
    int     cEscape   = 0;
    int     cLength   = count;
    int     index     = begin;
    int     jndex     = 0;
    byte    b;
    byte[]  bytes;
    
    // First pass only counts, so the output array can be sized exactly before copying.
    while (index < iEnd) {
      b = source[index];
      if (b == '\\' || Find(escape, b) != -1) {
        cEscape++;
      } // if (b == '\\' || Find(escape, b) != -1)
      index++;
    } // while (index < iEnd)
    
    // Each escaped byte gains one backslash; e.g. 5 bytes with 2 to escape give 7.
    cLength += cEscape;
    bytes = new byte[cLength];

    index = begin;
    // Must test the same bytes as the counting pass, or jndex would overrun or underfill the
    // array.
    while (index < iEnd) {
      b = source[index];
      if (b == '\\' || Find(escape, b) != -1) {
        bytes[jndex++] = (byte) '\\';
      } // if (b == '\\' || Find(escape, b) != -1)
      bytes[jndex++] = source[index++];
    } // while (index < iEnd)

    return bytes;
  }
  
  
  /// <summary>
  /// Enquotes array with <paramref name="quote"/> chars.
  /// </summary>
  /// <remarks>Adds 2 bytes for quotes.</remarks>
  /// <param name="source">Source array to be enclosed.</param>
  /// <param name="quote">Quote character.</param>
  /// <exception cref="NullReferenceException">Thrown if <paramref name="source"/> is null.</exception>
	internal static byte[] Enquote(byte[] source, byte quote) {
    byte[]    bytes;
    
    // Two extra bytes hold the opening and closing quote; an empty source yields just the two
    // quotes.
    bytes						= new byte[source.Length + 2];
    bytes[0]					= bytes[bytes.Length - 1]	= quote;
    source.CopyTo(bytes, 1);
    return bytes;
  }
  
} // class ByteArrayUtility
} // namespace MailMill
