// The restore server of the BackupCloud stand-in (rw01.backup.example, see Program.cs), working from
// what the backups stored (layout in Calls.cs):
//   GET /restore/GetFSDB builds fs.db from the machine's snapshots: Paths(Id, Name) with each folder
//     once, and FileVersions(Id, FileId "pathId:name", LastTime, Size, FileHash, Attributes,
//     CreateTime, FromTemplate, TemplateId) with each distinct version of a file once.
//   /restore/StartSession opens a session; /restore-session/AddFileList collects the files (hash,
//     size) asked for; the command StartFiles cuts each of them out of the machine's archives into
//     parts, which FileDataList lists (once MarkFileListFetched, no more), GET
//     /asm/<RestoreId>/<hash>_<part>.db serves and DelFileData removes. Part N holds the bytes
//     [N * PartSize, (N + 1) * PartSize) of the file, the last one the rest. A file whose blocks are
//     not all in the archives, or whose bytes do not give its hash, is listed as one part with
//     Status "NotFound" and Size 0, and served never.
//   Commands: StartSession is executed at once; StartFiles is "Executing" until the session ends;
//     EndSession is executed at once and ends the session, as /restore-session/EndSession does,
//     which also removes the parts left.
// Files: machines/<key>/fs.db (the last one built), machines/<key>/restores/<RestoreId>/session.json
// and the parts beside it.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Telmetra.Data;
using Telmetra.Data.WebApi;

namespace Telmetra.Stubs.BackupCloud
{
    public class RestoreCommand
    {
        public string Name;
        public string Status;
    }

    public class RestoreState
    {
        public string RestoreId;
        public bool Ended;
        public int LastCommandId;
        public long LastPartId;
        public Dictionary<int, RestoreCommand> Commands = new Dictionary<int, RestoreCommand>();
        /// <summary>
        /// The files asked for, by hash; a file is cut once.
        /// </summary>
        public Dictionary<string, RestoreFile> Files = new Dictionary<string, RestoreFile>();
        public HashSet<string> Cut = new HashSet<string>();
        /// <summary>
        /// The parts not yet deleted; Fetched once MarkFileListFetched named them.
        /// </summary>
        public List<RestorePart> Parts = new List<RestorePart>();
    }

    public class RestorePart : FilePart
    {
        public bool Fetched;
    }

    public static partial class Program
    {
        const long PartSize = 4194304;

        static string RestoreDir(Call c, string restoreId)
        {
            return Path.Combine(c.MachineDir, "restores", restoreId);
        }

        /// <summary>
        /// Runs work on a restore session of the caller under the lock and saves it afterwards; an
        /// unknown id answers RESTORE_SESSION_NOT_FOUND, an ended session (unless allowed)
        /// RESTORE_SESSION_NOT_FINISHING.
        /// </summary>
        static object WithRestore(Call c, string restoreId, bool allowEnded, Func<RestoreState, object> work)
        {
            lock (s_Lock)
            {
                string path = IsId(restoreId) ? Path.Combine(RestoreDir(c, restoreId), "session.json") : null;
                if (path == null || !File.Exists(path))
                    return Fail(ErrorCodes.RESTORE_SESSION_NOT_FOUND, "No restore session {0}", restoreId);
                RestoreState restore = Load<RestoreState>(path);
                if (restore.Ended && !allowEnded)
                    return Fail(ErrorCodes.RESTORE_SESSION_NOT_FINISHING, "Restore session {0} has ended", restoreId);
                object reply = work(restore);
                Save(path, restore);
                return reply;
            }
        }

        #region fs.db

        /// <summary>
        /// The machine's file versions, from every stored snapshot, oldest backup first.
        /// </summary>
        static object GetFSDB(Call c)
        {
            lock (s_Lock)
            {
                string fsDb = Path.Combine(c.MachineDir, "fs.db");
                Directory.CreateDirectory(c.MachineDir);
                File.Delete(fsDb);
                using (var db = new SQLiteConnection(string.Format("Data Source={0};Version=3;", fsDb)))
                {
                    db.Open();
                    Exec(db, "CREATE TABLE Paths (Id INTEGER PRIMARY KEY NOT NULL, Name TEXT NOT NULL)");
                    Exec(db, "CREATE TABLE FileVersions (Id INTEGER PRIMARY KEY NOT NULL, FileId TEXT NOT NULL, LastTime INTEGER NOT NULL, " +
                        "Size INTEGER NOT NULL, FileHash BLOB NOT NULL, Attributes INTEGER NOT NULL, CreateTime INTEGER NOT NULL, " +
                        "FromTemplate INTEGER NOT NULL, TemplateId INTEGER NULL)");
                    var pathIds = new Dictionary<string, long>();
                    var versions = new HashSet<string>();
                    using (SQLiteTransaction txn = db.BeginTransaction())
                    {
                        foreach (string snapshot in Snapshots(c))
                            AddSnapshot(db, snapshot, pathIds, versions);
                        txn.Commit();
                    }
                }
                return new FileReply { Path = fsDb };
            }
        }

        static IEnumerable<string> Snapshots(Call c)
        {
            string backups = Path.Combine(c.MachineDir, "backups");
            if (!Directory.Exists(backups))
                return new string[0];
            return Directory.GetDirectories(backups)
                .Where(d => File.Exists(Path.Combine(d, "backup.json")) && Directory.Exists(Path.Combine(d, "snapshot")))
                .OrderBy(d => Load<BackupState>(Path.Combine(d, "backup.json")).StartTime)
                .SelectMany(d => Directory.GetFiles(Path.Combine(d, "snapshot")).Where(f => !Path.GetFileName(f).StartsWith(".")));
        }

        /// <summary>
        /// Adds the snapshot's folders and the file versions not seen yet (same name, folder, hash,
        /// size and time).
        /// </summary>
        static void AddSnapshot(SQLiteConnection fs, string snapshot, Dictionary<string, long> pathIds, HashSet<string> versions)
        {
            using (var snap = new SQLiteConnection(string.Format("Data Source={0};Version=3;Read Only=True;", snapshot)))
            {
                snap.Open();
                // Snapshot path id to fs.db path id.
                var ids = new Dictionary<long, long>();
                using (var cmd = new SQLiteCommand("SELECT Id, Name FROM Paths", snap))
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = r.GetString(1);
                        long id;
                        if (!pathIds.TryGetValue(name, out id))
                        {
                            id = pathIds[name] = pathIds.Count + 1;
                            Exec(fs, "INSERT INTO Paths (Id, Name) VALUES (@id, @name)", "@id", id, "@name", name);
                        }
                        ids[r.GetInt64(0)] = id;
                    }
                }
                using (var cmd = new SQLiteCommand("SELECT PathId, Name, Size, Attribs, CreateTime, LastTime, FileHash, TemplId FROM Files", snap))
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        long pathId;
                        if (!ids.TryGetValue(r.GetInt64(0), out pathId))
                            continue;
                        string fileId = string.Format("{0}:{1}", pathId, r.GetString(1));
                        byte[] hash = (byte[])r["FileHash"];
                        if (!versions.Add(string.Join("|", fileId, Hex(hash), r["Size"], r["LastTime"])))
                            continue;
                        bool fromTemplate = !r.IsDBNull(7);
                        Exec(fs, "INSERT INTO FileVersions (FileId, LastTime, Size, FileHash, Attributes, CreateTime, FromTemplate, TemplateId) " +
                            "VALUES (@fileId, @lastTime, @size, @hash, @attribs, @createTime, @fromTemplate, @templateId)",
                            "@fileId", fileId, "@lastTime", r["LastTime"], "@size", r["Size"], "@hash", hash, "@attribs", r["Attribs"],
                            "@createTime", r["CreateTime"], "@fromTemplate", fromTemplate ? 1 : 0, "@templateId", fromTemplate ? r["TemplId"] : null);
                    }
                }
            }
        }

        static void Exec(SQLiteConnection db, string sql, params object[] args)
        {
            using (var cmd = new SQLiteCommand(sql, db))
            {
                for (int i = 0; i < args.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)args[i], args[i + 1]);
                cmd.ExecuteNonQuery();
            }
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        #endregion fs.db

        #region Restore session

        static object StartRestoreSession(Call c)
        {
            var restore = new RestoreState { RestoreId = NewId() };
            lock (s_Lock)
            {
                Save(Path.Combine(RestoreDir(c, restore.RestoreId), "session.json"), restore);
            }
            // One store holds everything here.
            return Ok(new SessionStartResp { RestoreId = restore.RestoreId, Store = 1 });
        }

        static object AddRestoreCommand(Call c)
        {
            var req = c.Body<CommandReq>();
            return WithRestore(c, req.RestoreId, false, restore =>
            {
                var cmd = new RestoreCommand { Name = req.Name, Status = "Executed" };
                switch (req.Name)
                {
                    case "StartSession":
                        break;
                    case "StartFiles":
                        CutFiles(c, restore, restore.Files.Values.Where(f => !restore.Cut.Contains(f.Hash)).ToList());
                        cmd.Status = "Executing";
                        break;
                    case "EndSession":
                        EndRestore(c, restore);
                        break;
                    default:
                        return Fail(new CommandResp(), ErrorCodes.InvalidParameters, "Unknown command {0}", req.Name);
                }
                restore.Commands[++restore.LastCommandId] = cmd;
                return Ok(new CommandResp { RestoreId = restore.RestoreId, CommandId = restore.LastCommandId });
            });
        }

        static object RestoreCommandStatus(Call c)
        {
            var req = c.Body<CommandResp>();
            return WithRestore(c, req.RestoreId, true, restore =>
            {
                RestoreCommand cmd;
                if (!restore.Commands.TryGetValue(req.CommandId, out cmd))
                    return Fail(new CommandStatusResp(), ErrorCodes.COMMAND_NOT_FOUND, "No command {0}", req.CommandId);
                return Ok(new CommandStatusResp { CommandStatus = cmd.Status });
            });
        }

        static object AddFileList(Call c)
        {
            var req = c.Body<RestoreFileReq>();
            return WithRestore(c, req.RestoreId, false, restore =>
            {
                foreach (RestoreFile file in req.FileList ?? new List<RestoreFile>())
                {
                    if (file.Hash != null)
                        restore.Files[file.Hash] = file;
                }
                return Ok();
            });
        }

        static object FileDataList(Call c)
        {
            var req = c.Body<GenRestReq>();
            return WithRestore(c, req.RestoreId, false, restore =>
                Ok(new FilePartResp { PartList = restore.Parts.Where(p => !p.Fetched).Select(p => new FilePart
                {
                    Id = p.Id, Hash = p.Hash, Part = p.Part, Size = p.Size, Status = p.Status,
                }).ToList() }));
        }

        static object MarkFileListFetched(Call c)
        {
            var req = c.Body<MarkFetchedReq>();
            return WithRestore(c, req.RestoreId, false, restore =>
            {
                foreach (RestorePart part in restore.Parts.Where(p => req.Ids != null && req.Ids.Contains(p.Id)))
                    part.Fetched = true;
                return Ok();
            });
        }

        static object DelFileData(Call c)
        {
            var req = c.Body<DeletePartReq>();
            return WithRestore(c, req.RestoreId, false, restore =>
            {
                RestorePart part = restore.Parts.FirstOrDefault(p => p.Id == req.Id);
                if (part == null)
                    return Fail(ErrorCodes.FILE_NOT_FOUND, "No part {0}", req.Id);
                if (part.Status == "Ready")
                    File.Delete(PartFile(c, restore, part));
                restore.Parts.Remove(part);
                return Ok();
            });
        }

        static object EndRestoreSession(Call c)
        {
            var req = c.Body<EndSessionReq>();
            return WithRestore(c, req.RestoreId, true, restore =>
            {
                EndRestore(c, restore);
                return Ok();
            });
        }

        /// <summary>
        /// Ends the session: its StartFiles commands are executed and the parts left are removed.
        /// </summary>
        static void EndRestore(Call c, RestoreState restore)
        {
            restore.Ended = true;
            foreach (RestoreCommand cmd in restore.Commands.Values)
                cmd.Status = "Executed";
            foreach (RestorePart part in restore.Parts.Where(p => p.Status == "Ready"))
                File.Delete(PartFile(c, restore, part));
            restore.Parts.Clear();
        }

        /// <summary>
        /// GET /asm/&lt;RestoreId&gt;/&lt;hash&gt;_&lt;part&gt;.db: a part that is ready; anything else is 404.
        /// </summary>
        static object GetPart(Call c)
        {
            string[] segments = c.Request.Url.AbsolutePath.Split('/');
            string file = null;
            object reply = (segments.Length != 4) ? Fail(ErrorCodes.FILE_NOT_FOUND, "No part")
                : WithRestore(c, segments[2], false, restore =>
                {
                    RestorePart part = restore.Parts.FirstOrDefault(p => p.Status == "Ready" && string.Format("{0}_{1}.db", p.Hash, p.Part) == segments[3]);
                    if (part == null)
                        return Fail(ErrorCodes.FILE_NOT_FOUND, "No part {0}", segments[3]);
                    file = PartFile(c, restore, part);
                    return Ok();
                });
            if (file == null)
            {
                c.Status = 404;
                return reply;
            }
            return new FileReply { Path = file };
        }

        static string PartFile(Call c, RestoreState restore, FilePart part)
        {
            return Path.Combine(RestoreDir(c, restore.RestoreId), string.Format("{0}_{1}.db", part.Hash, part.Part));
        }

        #endregion Restore session

        #region Cutting files out of the archives

        /// <summary>
        /// Where a block's bytes are: the archive and the position of its data.
        /// </summary>
        class BlockData
        {
            public string Archive;
            public long Position;
            public int Length;
        }

        class FileBlock
        {
            public long Offset;
            public int Length;
            public string Block;
        }

        /// <summary>
        /// Rebuilds each file from the machine's archives (format in Telmetra.Backup
        /// StageWriterArchive.cs) and cuts it into parts; a file that cannot be rebuilt gets one
        /// part "NotFound".
        /// </summary>
        static void CutFiles(Call c, RestoreState restore, List<RestoreFile> files)
        {
            var blocks = new Dictionary<string, BlockData>();
            var records = files.ToDictionary(f => f.Hash, f => new List<FileBlock>());
            foreach (string archive in Archives(c))
                ReadArchive(archive, blocks, records);
            foreach (RestoreFile file in files)
            {
                restore.Cut.Add(file.Hash);
                string asm = Path.Combine(RestoreDir(c, restore.RestoreId), "." + NewId());
                try
                {
                    if (Regex.IsMatch(file.Hash, "^[0-9a-f]{64}$") && file.Size > 0 && Rebuild(file, blocks, records[file.Hash], asm))
                    {
                        using (var input = File.OpenRead(asm))
                        {
                            for (int n = 0; n * PartSize < file.Size; n++)
                            {
                                var part = new RestorePart { Id = ++restore.LastPartId, Hash = file.Hash, Part = n, Status = "Ready",
                                    Size = Math.Min(PartSize, file.Size - n * PartSize) };
                                using (var output = File.Create(PartFile(c, restore, part)))
                                    Copy(input, output, part.Size);
                                restore.Parts.Add(part);
                            }
                        }
                        continue;
                    }
                }
                finally
                {
                    File.Delete(asm);
                }
                restore.Parts.Add(new RestorePart { Id = ++restore.LastPartId, Hash = file.Hash, Part = 0, Size = 0, Status = "NotFound" });
            }
        }

        /// <summary>
        /// Writes the file's blocks into asm; true when they cover it from 0 to its size and give
        /// its hash.
        /// </summary>
        static bool Rebuild(RestoreFile file, Dictionary<string, BlockData> blocks, List<FileBlock> records, string asm)
        {
            long covered = 0;
            foreach (FileBlock rec in records.OrderBy(x => x.Offset))
            {
                BlockData data;
                if (rec.Offset > covered || rec.Offset + rec.Length > file.Size || !blocks.TryGetValue(rec.Block, out data) || data.Length != rec.Length)
                    return false;
                covered = Math.Max(covered, rec.Offset + rec.Length);
            }
            if (covered != file.Size)
                return false;
            using (var output = new FileStream(asm, FileMode.Create, FileAccess.ReadWrite))
            {
                foreach (FileBlock rec in records)
                {
                    BlockData data = blocks[rec.Block];
                    using (var input = File.OpenRead(data.Archive))
                    {
                        input.Position = data.Position;
                        output.Position = rec.Offset;
                        Copy(input, output, data.Length);
                    }
                }
                output.Position = 0;
                using (var sha = SHA256.Create())
                    return Hex(sha.ComputeHash(output)) == file.Hash;
            }
        }

        /// <summary>
        /// The archives of every sub-session of every backup of the machine.
        /// </summary>
        static IEnumerable<string> Archives(Call c)
        {
            string backups = Path.Combine(c.MachineDir, "backups");
            if (!Directory.Exists(backups))
                return new string[0];
            return Directory.GetDirectories(backups).SelectMany(Directory.GetDirectories)
                .Where(d => Path.GetFileName(d) != "snapshot")
                .SelectMany(Directory.GetFiles).Where(f => !Path.GetFileName(f).StartsWith("."));
        }

        /// <summary>
        /// Adds where the archive's stored blocks are, and the records of the files asked for.
        /// </summary>
        static void ReadArchive(string archive, Dictionary<string, BlockData> blocks, Dictionary<string, List<FileBlock>> records)
        {
            using (var r = new BinaryReader(File.OpenRead(archive)))
            {
                if (r.BaseStream.Length < 20 || r.ReadUInt32() != 0x31414D49)
                    return;
                r.ReadInt32();
                r.ReadInt64();
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string hash = Hex(r.ReadBytes(32));
                    long offset = r.ReadInt64();
                    int length = r.ReadInt32();
                    string block = Hex(r.ReadBytes(32));
                    bool stored = r.ReadByte() == 1;
                    List<FileBlock> fileRecords;
                    if (records.TryGetValue(hash, out fileRecords))
                        fileRecords.Add(new FileBlock { Offset = offset, Length = length, Block = block });
                    if (stored)
                    {
                        if (!blocks.ContainsKey(block))
                            blocks[block] = new BlockData { Archive = archive, Position = r.BaseStream.Position, Length = length };
                        r.BaseStream.Seek(length, SeekOrigin.Current);
                    }
                }
            }
        }

        static void Copy(Stream input, Stream output, long count)
        {
            var buffer = new byte[65536];
            while (count > 0)
            {
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n <= 0)
                    throw new EndOfStreamException();
                output.Write(buffer, 0, n);
                count -= n;
            }
        }

        #endregion Cutting files out of the archives
    }
}
