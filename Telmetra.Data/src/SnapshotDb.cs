/*
 * Reads a snapshot catalog stored in a SQLite database. The catalog has an Info key/value table, a
 * Paths table of folders, a Files table linked to Paths by PathId, and a Reparse table. Open must
 * be called first, because every query runs on the one connection it creates, and Close releases
 * that connection. GetSnapshotRecord builds a summary from several Info values and groups the
 * volumes in the JSON "Volumes" entry into Disk objects by disk number. The path and file queries
 * take a SQL LIKE pattern and turn rows into PathRecord, RestoreFile, SnpFile or ReparsePoint
 * objects.
 */
using System;
using System.Data.SQLite;
using System.Collections.Generic;
using Telmetra.Data.Api;

namespace Telmetra.Data
{
    public class SnapshotDb
    {
        /// <summary>
        /// Kept so GetSnapshotRecord can report which database file the record came from.
        /// </summary>
        private string m_DbFileName;
        /// <summary>
        /// One connection shared by every query; it is null before Open and after Close.
        /// </summary>
        private SQLiteConnection m_Connection;

        public int Open(string fileName)
        {
            m_DbFileName = fileName;
            // The file name is wrapped in quotes so a path with spaces stays one value. Open
            // always returns 0, and any failure surfaces as an exception from the connection.
            String cs = string.Format("data source=\"{0}\";Version=3;", m_DbFileName);
            m_Connection = new SQLiteConnection(cs);
            m_Connection.Open();

            return 0;
        }

        /// <summary>
        /// Does nothing when no connection is open, so repeated calls do no harm; it always returns
        /// 0.
        /// </summary>
        public int Close()
        {
            if (m_Connection != null)
            {
                m_Connection.Close();
                m_Connection.Dispose();
                m_Connection = null;
            }

            return 0;
        }

        /// <summary>
        /// Returns null both when the key is absent and when the query throws, so a caller cannot
        /// tell a missing key from a failure. A stored NULL comes back as an empty string, because
        /// DBNull.ToString yields one.
        /// </summary>
        public string GetInfo(string key)
        {
            string sql = "SELECT Value FROM Info WHERE Key=@key";
            SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection);
            cmd.Parameters.AddWithValue("@key", key);

            try
            {
                var val = cmd.ExecuteScalar();

                if (val == null)
                {
                    return null;
                }

                return val.ToString();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                cmd.Dispose();
            }
        }

        public Dictionary<string, string> GetInfo()
        {
            return null;
        }

        /// <summary>
        /// Counts the rows in Paths. It returns 0 when the query fails or when the result does not
        /// parse as a long.
        /// </summary>
        private long CountFolders()
        {
            string sql = "SELECT COUNT(Id) FROM Paths";
            SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection);

            try
            {
                var val = cmd.ExecuteScalar();
                if (val == null)
                {
                    return 0;
                }
                long retVal = 0;
                // The scalar is parsed through its string form, so any numeric type the provider
                // returns is accepted.
                if (long.TryParse(val.ToString(), out retVal))
                {
                    return retVal;
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Returns null when the Volumes entry is missing, is not valid JSON, or deserializes to
        /// null. Any other Info key that is missing just leaves its property null or zero.
        /// </summary>
        public SnapshotRecord GetSnapshotRecord()
        {
            var volsJson = GetInfo("Volumes");
            if (volsJson == null)
            {
                return null;
            }

            List<Volume> volumes = null;
            try
            {
                volumes = Serializers.DeserializeJson<List<Volume>>(volsJson);
                if (volumes == null)
                {
                    return null;
                }
            }
            catch(Exception)
            {
                return null;
            }

            // The first volume seen on a disk creates its Disk and adds it to r.Disks, so disks
            // keep the order of first appearance. Later volumes on that disk are appended to the
            // same Disk. Size and partition style are overwritten by each volume. Example: volumes
            // on disks 0, 1, 0 give Disks [0, 1], with disk 0 holding two volumes.
            Dictionary<uint, Disk> diskDict = new Dictionary<uint, Disk>();
            SnapshotRecord r = new SnapshotRecord();
            foreach (var v in volumes)
            {
                if (!diskDict.ContainsKey(v.DiskNumber))
                {
                    diskDict[v.DiskNumber] = new Disk();
                    r.Disks.Add(diskDict[v.DiskNumber]);
                }

                r.Volumes.Add(v);
                var d = diskDict[v.DiskNumber];

                d.DiskNumber = v.DiskNumber;
                d.DiskSize = v.DiskSize;
                d.PartitionStyle = v.PartitionStyle;

                d.Volumes.Add(v);
        }

            r.SystemVolume = GetInfo("SystemVolume");
            r.WindowsRoot = GetInfo("WindowsRoot");
            r.Name = GetInfo("BackupName");
            r.FileName = m_DbFileName;

            // TryParse returns false for a null or non-numeric value, and then TotalSize or
            // TotalFiles stays 0.
            ulong ul = 0;
            if (ulong.TryParse(GetInfo("TotalSize"), out ul))
            {
                r.TotalSize = ul;
            }

            if (ulong.TryParse(GetInfo("NumFiles"), out ul))
            {
                r.TotalFiles = ul;
            }

            r.TotalFolders = CountFolders();

            return r;
        }

        /// <summary>
        /// Maps each matching Paths Id to its SecHash bytes. The pattern is used as given, so the
        /// caller supplies any % or _ wildcards.
        /// </summary>
        public Dictionary<long, byte[]> GetPathSecHashesIn(string pathLike)
        {
            Dictionary<long, byte[]> pathDict = new Dictionary<long, byte[]>();
            string sql = "SELECT Id, SecHash FROM Paths WHERE Name LIKE @name";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@name", pathLike);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long pathId = (long)reader[0];
                        // This cast needs SecHash to be a BLOB; PathRecord is the reader that
                        // turns a NULL SecHash into null.
                        pathDict[pathId] = (byte[])reader[1];
                    }
                    reader.Close();
                }
            }

            return pathDict;
        }

        /// <summary>
        /// Returns the names of all matching folders in query order. A pattern that matches nothing
        /// gives an empty list.
        /// </summary>
        public List<string> GetAllFolderNames(string pathLike)
        {
            List<string> result = new List<string>();

            string sql = "SELECT Name FROM Paths WHERE Name LIKE @name";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@name", pathLike);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader[0].ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// PathRecord reads columns by name, so the column order of SELECT * does not matter.
        /// </summary>
        public List<PathRecord> GetAllPaths(string pathLike)
        {
            List<PathRecord> result = new List<PathRecord>();

            string sql = "SELECT * FROM Paths WHERE Name LIKE @name";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@name", pathLike);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PathRecord pr = new PathRecord(reader);
                        result.Add(pr);
                    }
                }
            }

            return result;
        }

        public List<long> GetPathIds(string pathLike)
        {
            List<long> result = new List<long>();

            string sql = "SELECT Id FROM Paths WHERE Name LIKE @name";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@name", pathLike);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while(reader.Read())
                    {
                        // SQLite returns an INTEGER column as long, which is what allows this
                        // direct cast.
                        result.Add((long)reader[0]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the row with this Id, or null when there is none. The early return still
        /// disposes the reader and the command through the using blocks.
        /// </summary>
        public PathRecord GetPath(long pathId)
        {
            string sql = "SELECT * FROM Paths WHERE Id=@id";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@id", pathId);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        PathRecord result = new PathRecord(reader);
                        return result;
                    }
                }
            }

            return null;
        }

        public List<string> GetPathSecHashes()
        {
            List<string> result = new List<string>();
            // Distinct folder security hashes, turned into lowercase hex text by SQLite's hex()
            // and lower().
            string sql = "SELECT DISTINCT lower(hex(SecHash)) FROM Paths";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader[0].ToString());
                    }
                }
            }

            return result;
        }

        public List<string> GetFileSecHashes()
        {
            List<string> result = new List<string>();
            // Same as GetPathSecHashes, but it reads the Files table.
            string sql = "SELECT DISTINCT lower(hex(SecHash)) FROM Files";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader[0].ToString());
                    }
                }
            }

            return result;
        }

        // Returns an empty list when the query yields no row, otherwise
        //          [0] - total number of files
        //          [1] - total size in bytes (only when there are files)
        public List<long> GetFilesAndSizes(string pathIn)
        {
            List<long> result = new List<long>();

            // An aggregate with no GROUP BY always yields one row, so a pattern that matches
            // nothing gives [0]. SUM is NULL in that case, which is why TotalSize is read only
            // when the count is above zero. Example: three files of 10, 20 and 0 bytes give [3,
            // 30].
            string sql = "SELECT COUNT(Files.Size) AS NumFiles, SUM(Files.Size) AS TotalSize FROM Files " +
                    "INNER JOIN Paths ON Paths.Id = Files.PathId " +
                    "WHERE Paths.Name LIKE @pathIn";

            long lastId = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@pathIn", pathIn);
                cmd.Parameters.AddWithValue("@lastId", lastId);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var il = (long)reader["NumFiles"];
                        result.Add(il);

                        if (il > 0)
                        {
                            il = (long)reader["TotalSize"];
                            result.Add(il);
                        }
                    }

                    reader.Close();
                }
            }

            return result;
        }

        public List<RestoreFile> GetFilesInPath(string pathIn)
        {
            List<RestoreFile> lrf = new List<RestoreFile>();

            // DISTINCT covers hash, size and template together, so the same content found in
            // several folders is listed once. Only files larger than zero are included.
            string sql = "SELECT DISTINCT Files.FileHash, lower(hex(Files.FileHash)) AS StrHash, Files.Size, Files.TemplId FROM Files " +
                    "INNER JOIN Paths ON Paths.Id = Files.PathId " +
                    "WHERE Paths.Name LIKE @pathIn AND Files.Size > 0";

            long lastId = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@pathIn", pathIn);
                cmd.Parameters.AddWithValue("@lastId", lastId);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var rf = new RestoreFile();
                        rf.BinHash = (byte[])reader[0];
                        rf.Hash = reader[1].ToString();
                        rf.Size = (long)reader[2];

                        // TemplId may be NULL, which leaves Template null; otherwise the value is
                        // converted to int.
                        if (reader.IsDBNull(3))
                        {
                            rf.Template = null;
                        }
                        else
                        {
                            rf.Template = Convert.ToInt32(reader[3]);
                        }

                        lrf.Add(rf);
                    }

                    reader.Close();
                }
            }

            return lrf;
        }

        public List<RestoreFile> GetZeroSizedFilesInPath(string pathIn)
        {
            List<RestoreFile> lrf = new List<RestoreFile>();

            // The query matches GetFilesInPath, but it keeps only Size = 0, so the two methods
            // split sizes above zero and exactly zero between them.
            string sql = "SELECT DISTINCT Files.FileHash, lower(hex(Files.FileHash)) AS StrHash, Files.Size, Files.TemplId FROM Files " +
                    "INNER JOIN Paths ON Paths.Id = Files.PathId " +
                    "WHERE Paths.Name LIKE @pathIn AND Files.Size = 0";

            long lastId = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@pathIn", pathIn);
                cmd.Parameters.AddWithValue("@lastId", lastId);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var rf = new RestoreFile();
                        rf.BinHash = (byte[])reader[0];
                        rf.Hash = reader[1].ToString();
                        rf.Size = (long)reader[2];

                        if (reader.IsDBNull(3))
                        {
                            rf.Template = null;
                        }
                        else
                        {
                            rf.Template = Convert.ToInt32(reader[3]);
                        }

                        lrf.Add(rf);
                    }

                    reader.Close();
                }
            }

            return lrf;
        }

        public List<SnpFile> GetFilesWithHash(string hash)
        {
            // Turns the hex text into bytes, because FileHash is compared as a BLOB in the byte[]
            // overload.
            byte[] binHash = HexString.ToByteArray(hash);
            return this.GetFilesWithHash(binHash);
        }

        // We get all file instances with given hash
        public List<SnpFile> GetFilesWithHash(byte[] fileHash)
        {
            List<SnpFile> files = new List<SnpFile>();

            // Each row is one occurrence of the content, joined to its folder so that Path carries
            // the folder name.
            string sql = "SELECT Files.Name, Files.Size, Files.PathId, Files.Attribs, Files.CreateTime, Files.LastTime, lower(hex(Files.SecHash)) AS SecHash, Paths.Name AS Path FROM Files " +
                    "INNER JOIN Paths ON Paths.Id = Files.PathId " +
                    "WHERE Files.FileHash = @fileHash";

            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                cmd.Parameters.AddWithValue("@fileHash", fileHash);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var rf = new SnpFile();
                        rf.Name = reader["Name"].ToString();
                        rf.Size = (long)reader["Size"];
                        rf.PathId = (long)reader["PathId"];
                        rf.Attributes = Convert.ToUInt32(reader["Attribs"]);
                        rf.CreateTime = (long)reader["CreateTime"];
                        rf.LastTime = (long)reader["LastTime"];
                        rf.Path = reader["Path"].ToString();

                        // A name that contains a backslash is cut to its last component, so Name
                        // never repeats the folder part.
                        if (rf.Name.Contains("\\"))
                        {
                            rf.Name = PathUtils.GetFileName(rf.Name);
                        }
                        rf.SecHash = reader["SecHash"].ToString();

                        files.Add(rf);
                    }

                    reader.Close();
                }
            }

            return files;
        }

        public List<ReparsePoint> GetReparsePoints()
        {
            List<ReparsePoint> reparsePoints = new List<ReparsePoint>();

            // Reads every Reparse row, and ReparsePoint builds itself from the reader.
            string sql = "SELECT * FROM Reparse";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
            {
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var rp = new ReparsePoint(reader);
                        reparsePoints.Add(rp);
                    }

                    reader.Close();
                }
            }

            return reparsePoints;
        }
    }

    /// <summary>
    /// Copies one Paths row by column name. Id and Attribs go through Convert, so they accept any
    /// integer storage type, while CreateTime and LastTime must already come back as long.
    /// </summary>
    public class PathRecord
    {
        public PathRecord(SQLiteDataReader reader)
        {
            Id = Convert.ToInt64(reader["Id"]);
            Name = reader["Name"].ToString();
            Attributes = Convert.ToUInt32(reader["Attribs"]);
            CreateTime = (long)reader["CreateTime"];
            LastTime = (long)reader["LastTime"];
            // A NULL SecHash becomes null here instead of failing the byte[] cast.
            SecHash = (reader["SecHash"] == DBNull.Value) ? null : (byte[])reader["SecHash"];
        }

        public long Id { get; set; }

        public string Name { get; set; }

        public uint Attributes { get; set; }

        public long CreateTime { get; set; }

        public long LastTime { get; set; }

        public byte[] SecHash { get; set; }
    }

    /// <summary>
    /// One occurrence of a file returned by GetFilesWithHash. SecHash holds lowercase hex text, and
    /// PathId refers to a Paths Id.
    /// </summary>
    public class SnpFile
    {
        public string Name;

        public string Path;

        public string SecHash;

        public uint Attributes;
        public long PathId;
        public long Size;
        public long CreateTime;
        public long LastTime;
    }

    /// <summary>
    /// GetSnapshotRecord creates one Disk per disk number and fills its Volumes list. The
    /// constructor starts that list empty so volumes can be added at once.
    /// </summary>
    public class Disk
    {
        public Disk()
        {
            Volumes = new List<Volume>();
        }

        public uint DiskNumber { get; set; }
        public uint PartitionStyle { get; set; }
        public ulong DiskSize { get; set; }

        public string Name
        {
            get
            {
                // PartitionStyle 0 is shown as MBR and every other value as GPT. Example: disk 1
                // with style 1 reads "Disk 1", then the formatted size, then "GPT".
                return string.Format("Disk {0} {1} {2}", DiskNumber, Formaters.FormatSize(DiskSize), (PartitionStyle == 0) ? "MBR" : "GPT");
            }
        }

        public List<Volume> Volumes { get; set; }
    }

    /// <summary>
    /// The constructor creates empty lists so that GetSnapshotRecord can add volumes and disks
    /// directly.
    /// </summary>
    public class SnapshotRecord
    {
        public SnapshotRecord()
        {
            Volumes = new List<Volume>();
            Disks = new List<Disk>();
        }

        public List<Volume> Volumes { get; set; }

        public List<Disk> Disks { get; set; }

        public string Name { get; set; }

        public string FileName { get; set; }

        public string SystemVolume { get; set; }

        public string WindowsRoot { get; set; }

        public ulong TotalFiles { get; set; }

        public ulong TotalSize { get; set; }

        public long TotalFolders { get; set; }
    }
}
