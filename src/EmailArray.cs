using System;
using System.Collections;

namespace MailMill {
/// <summary>
/// Strings representing email addresses adhering to RFC822.
/// </summary>
public sealed class EmailArray : ArrayList {
  internal EmailArray() {
  }

  /// <summary>
  /// Gets or sets the value of the object in RFC-822 format in string format.
  /// </summary>
  /// <remarks>
  /// Elements are accepted using a comma as a separator.
  /// </remarks>
  public string Value {
    get {
      string        result = String.Empty;
      int           total = Count;
      // Entries are joined with ", " and no trailing separator.
      for (int i = 0; i < Count; i++) {
        result += this[i];
        if (i != total - 1)
          result += ", ";
      }
      return result;
    } // get

    set {
      if (value == null)
        throw new ArgumentNullException("value");

      char[]        sep = new char[1]{','};
      // Splitting on plain commas does not honour quotes, so a comma inside a quoted name breaks
      // that entry.
      string[]      emails = value.Split(sep);
      Clear();
      for (int i = 0; i < emails.Length; i++) {
        string szEmail, szName;
        szEmail = szName = String.Empty;
        string szAddress = emails[i].Trim();

        // Empty pieces from doubled or trailing commas are skipped.
        if (szAddress.Length == 0)
          continue;

        if (!EmailAddressUtility.IsValidEmailAddress(szAddress, ref szEmail, ref szName)) {
          // One bad entry clears the whole list, including entries of this value added before it.
          Clear();
          string szMessage = string.Format(Resource.GetString("IDS_ERROR_INVALID_EMAIL_ADDRESS_FMT"), emails[i]);
          throw new MailMillException(szMessage);
        }

        base.Add(szAddress);
      } // for (int i = 0; i < emails.Length; i++)
    } // set
  } // string Value


  /// <summary>
  /// Adds an object to the end of the <see cref="T:MailMill.EmailArray"/>.
  /// </summary>
  /// <param name="value">Email address.</param>
  /// <returns>
  /// The <see cref="T:MailMill.EmailArray"/> index at which the <paramref name="value"/> has
  /// been added.
  /// </returns>
  public int Add(string value) {
    if (value == null)
      throw new ArgumentNullException("value");
	  if (value.Length == 0)
      throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_EMAIL"), "value");

    string szEmail = String.Empty;
    string szName = String.Empty;
    // Only addresses that parse as a mailbox or "phrase <mailbox>" are stored.
    if (!EmailAddressUtility.IsValidEmailAddress(value, ref szEmail, ref szName)) {
      string szMessage = string.Format(Resource.GetString("IDS_ERROR_INVALID_EMAIL_ADDRESS_FMT"), value);
      throw new MailMillException(szMessage);
    }

    return base.Add(value);
  }

  
  /// <summary>
  /// Adds an email address to the end of the <see cref="T:MailMill.EmailArray"/>
  /// </summary>
  /// <param name="value">String instance of an email address.</param>
  /// <returns>The <see cref="T:MailMill.EmailArray"/> index at which the <paramref name="value"/>
  /// has been added.</returns>
  public override int Add(object value) {
    if (value == null)
      throw new ArgumentNullException("value");
    
    // Exact type test keeps non-string items out of the list.
    if (value.GetType() != typeof(string))
      throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_EMAIL"), "value");

    return Add((string) value);
  }


  /// <summary><para>This member supports the .NET Framework infrastructure and is not
  /// intended to be used directly from your code.</para></summary>
  public static implicit operator string(EmailArray ea) {
    return ea.Value;
  }

    
  /// <summary>
  /// Retrieves the human-readable contents of the array.
  /// </summary>
  /// <returns>Returns the <see cref="MailMill.EmailArray.Value"/> property of the object.</returns>
  public override string ToString() {
    return Value;
  }
} // EmailArray : ArrayList
} // namespace MailMill
