/*
 * Reads a stream to its end into one byte array, starting with a 32 KB buffer and doubling it
 * whenever it fills while data remains.
 */
using System;
using System.IO;

namespace MailMill
{
	internal class StreamHelper
	{
		private const int BufferSize = 1024 * 64;

		//===========================================================================================
		private StreamHelper()
		{
		}

		//===========================================================================================
		public static byte[] GetBytes(Stream stream)
		{
			int iExtraBuffer;
			int read;
			byte[] abExtraBuffer;

			// Null or Stream.Null gives null; an empty stream gives an empty array.
			if ((stream == null) || (stream == Stream.Null))
			{
				return null;
			}

			int iBufferSize	= StreamHelper.BufferSize / 2;
			byte[] abBuffer	= new byte[iBufferSize];

			int iOffset	= 0;
			while ((read = stream.Read(abBuffer, iOffset, abBuffer.Length - iOffset)) > 0)
			{
				iOffset += read;
				if (iOffset == abBuffer.Length)
				{
					// We need a bigger buffer; let's try one extra byte
					iExtraBuffer = stream.ReadByte();
					if (iExtraBuffer == -1)
					{
						// A stream of exactly the buffer size comes back uncopied; for 40000 bytes
						// the buffer grows to 65536, the probe byte lands at 32768, and the final
						// copy trims to 40000.
						return abBuffer;
					}
					else
					{
						abExtraBuffer = new byte[abBuffer.Length * 2];
						Array.Copy(abBuffer, abExtraBuffer, abBuffer.Length);
						abExtraBuffer[iOffset] = (byte)iExtraBuffer;
						abBuffer = abExtraBuffer;
						iOffset++;
					}
				}
			}

			abExtraBuffer = new byte[iOffset];
			Array.Copy(abBuffer, abExtraBuffer, iOffset);
			return abExtraBuffer;
		}
	}
}
