// Stand-in for MailMill's licence key check. The key format is not in these sources, so this class
// refuses every key: Load always fails, and no key, setting or date passes it.
using System;

namespace MailMill
{
	internal class MmLicense
	{
		//==========================================================
		internal bool Load(string customerId, string customerKey)
		{
			return false;
		}

		//==========================================================
		internal DateTime GetExpirationDate()
		{
			return DateTime.MinValue;
		}

		//==========================================================
		internal bool GetOption(MM_OPTION option)
		{
			return false;
		}
	}
}
