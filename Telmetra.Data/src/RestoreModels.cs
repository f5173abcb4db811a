namespace Telmetra.Data
{
    /// <summary>
    /// A file asked for in a restore, as sent to the server's AddFileList. The server cuts the
    /// content with this hash into parts.
    /// </summary>
    public class RestoreFile
    {
        public string Hash;
        public long Size;
        public int Template;
    }

    /// <summary>
    /// One line of Restore.dat: the file to restore, where to put it and its state in this restore.
    /// Times are FILETIME values.
    /// </summary>
    public class RestoreFileEntry : RestoreFile
    {
        public long CreateTime;
        public long LastTime;
        public uint Attributes;
        public string FilePath;
        public string Name;
        public ItemState State;
    }

    /// <summary>
    /// A part of a file's content, as listed by the server (Id, Hash, Part, Size, Status "Ready");
    /// State, BytesReceived and DownloadName are the client's download bookkeeping. A part is
    /// downloaded only while its State is None.
    /// </summary>
    public class FilePart
    {
        public long Id;
        public string Hash;
        public int Part;
        public long Size;
        public string Status;
        public ItemState State;
        public long BytesReceived;
        public string DownloadName;
    }

    public class ActiveFileStats
    {
        public string FilePath;
        public string Name;
        public long TotalReceived;
        public long TotalSize;
    }
}
