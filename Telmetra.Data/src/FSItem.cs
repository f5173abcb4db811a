using System;

namespace Telmetra.Data
{
    /// <summary>
    /// One volume, folder, file or reparse point of a backup, as the session db, the dedupe db and
    /// the snapshot db record it. Times are the file times as longs; TemplateId below 0 means none.
    /// </summary>
    public class FSItem
    {
        public FSItem()
        {
            TemplateId = -1;
        }

        public long Id { get; set; }
        public FSItemType Type { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public uint Attribs { get; set; }
        public long CreateTime { get; set; }
        public long LastTime { get; set; }
        public int BlkIdx { get; set; }
        public FSItemStatus Status { get; set; }
        public long PathId { get; set; }
        public int TemplateId { get; set; }
        public byte[] SecHash { get; set; }
        public byte[] FileHash { get; set; }
        public bool IsCritical { get; set; }
        public bool WithVSS { get; set; }
        public bool IsNew { get; set; }
        public bool BackupDone { get; set; }
    }

    /// <summary>
    /// One row of the snapshot's Reparse table.
    /// </summary>
    public class ReparsePoint
    {
        public string Name { get; set; }
        public string TargetName { get; set; }
        public uint TagType { get; set; }
        public uint Attribs { get; set; }
        public long CreateTime { get; set; }
        public long LastTime { get; set; }
        public byte[] SecHash { get; set; }
    }
}
