/*
 * Enumerates five store locations with explicit integer codes 0 through 4.
 */
namespace MailMill
{
	public enum MM_STORE_LOCATION
	{
		mmStoreMemory		= 0,
		mmStoreLocalMachine = 1,
		mmStoreCurrentUser	= 2,
		mmStoreActiveDirectoryUser = 3,
		mmStoreSmartCardUser = 4
	};
}
