namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The remote storage account whose cached files a scan visits, with the user's data folder that
    /// holds the cache records. psgdinit, which runs as the user, leaves the folder to the current
    /// user's one.
    /// </summary>
    public class RemoteStorageCacheLog
    {
        public IRemoteStorageAccount RemoteStorageAccount { get; private set; }

        public XDir UserDataDir { get; private set; }

        public bool Enabled { get; private set; }

        public RemoteStorageCacheLog(IRemoteStorageAccount account, XDir userDataDir, bool enabled)
        {
            RemoteStorageAccount = account;
            UserDataDir = userDataDir;
            Enabled = enabled;
        }

        public RemoteStorageCacheLog(IRemoteStorageAccount account, bool enabled)
            : this(account, Env.CurrentUserDataDir, enabled)
        {
        }
    }
}
