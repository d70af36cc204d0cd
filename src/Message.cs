/*
 * Declares the public option enums for message signing, SMTP authentication and encryption
 * algorithms, plus an internal list of option identifiers. Every member carries an explicit
 * number, so reordering members leaves the stored values unchanged.
 */
namespace MailMill
{
	//***********************************************************
	// Signing modes
	//***********************************************************
	public enum MM_SIGN_MODE
	{
		/// <summary>
		/// Zero means no signing, which is also the value of an unassigned field of this type.
		/// </summary>
		mmSignNo		 = 0,
		mmSignClear      = 1,
		mmSignOpaque     = 2,
	};

	//***********************************************************
	// Authenticate types
	//***********************************************************
	public enum  MM_AUTH_TYPE
	{
		/// <summary>
		/// Zero means no authentication, the value of an unassigned field.
		/// </summary>
		mmAuthNone		 = 0,
		mmAuthBasic	     = 1,
		mmAuthNtlm	     = 2,
	};

	//***********************************************************
	// Encryption Algorithm
	//***********************************************************
	public enum MM_ENCRYPTION_ALGORITHM
	{
		mmEncryptionAlgorithmRC2	= 0,
		mmEncryptionAlgorithmRC4	= 1,
		mmEncryptionAlgorithmDES	= 2,
		mmEncryptionAlgorithm3DES	= 3
	};

	//***********************************************************
	// Options
	//***********************************************************
	internal enum MM_OPTION
	{
		mmOptionRegistered = 0,
		mmOptionSMime = 1,
		mmOptionNTLM = 2,
		mmOptionPipeLining = 3
	};
}
