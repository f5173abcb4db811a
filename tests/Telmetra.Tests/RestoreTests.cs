/*
 * Tests the restore engine against the BackupCloudServer fixture, with the test itself holding the
 * server side of the shared block and the control endpoint. Each test instance gets its own
 * DataFolder, server IpcChannel and token, all released in Dispose. The end-to-end tests back a
 * folder up with OnlineBackup and UploadManager, build Restore.dat from the downloaded fs.db, and
 * then run RestoreEngine. They check the restored bytes, the write times and the counters left in
 * the shared block. The other tests build a RestoreDb by hand and use Member to set engine fields
 * and call engine methods by name. This isolates part joining, path containment, faulty files and
 * the rules for ending the assembly loop.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Telmetra.Backup;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Telmetra.Data.WebApi;
using Telmetra.Lib;
using Telmetra.Service;
using Xunit;
using Utilities = Telmetra.Lib.Utilities;

namespace Telmetra.Tests
{
    /// <summary>
    /// The restore behind the licence gate, with a token of the test's own: the test plays the
    /// service (the shared block, with the licence view as a good authentication leaves it, and
    /// IControl handing out the token); the BackupCloud stand-in is the server.
    /// </summary>
    public class RestoreTests : IClassFixture<BackupCloudServer>, IDisposable
    {
        /// <summary>
        /// Field initializers run in order, so TELMETRA_DATA points at this folder before the
        /// channel and the rest of the instance are made.
        /// </summary>
        readonly DataFolder m_Folder = new DataFolder();
        /// <summary>
        /// The server side of the shared block. The backup engine and the restore engine open
        /// client channels against it.
        /// </summary>
        readonly IpcChannel m_Server = new IpcChannel(true);
        /// <summary>
        /// A token unique to this test instance, used for the backup, the uploads and the restore
        /// sessions alike.
        /// </summary>
        readonly string m_Token = "test-" + Guid.NewGuid().ToString("N");
        readonly string m_Downloads;

        public RestoreTests()
        {
            // Fails at construction if the block can't be made, before any client channel tries to
            // open it.
            Assert.Equal(0, m_Server.Initialize());
            // The folder that Engine gives the engine and where AddPart writes part files.
            // PartsAndFilesStayInsideTheirFolders checks that part paths resolve inside it.
            m_Downloads = Path.Combine(m_Folder.Path, "Restore", "Downloads");
            Directory.CreateDirectory(m_Downloads);
        }

        public void Dispose()
        {
            // Disposed in reverse order of creation: the channel first, then the folder.
            m_Server.Dispose();
            m_Folder.Dispose();
        }

        /// <summary>
        /// Listing IControl again re-implements the interface. A call through IControl then reaches
        /// this GetAuthToken, where 'new' alone would only hide the base method for callers typed
        /// as TokenControl.
        /// </summary>
        class TokenControl : IpcControlTests.TestControl, IControl
        {
            public string Token;
            public new string GetAuthToken() => Token;
        }

        /// <summary>
        /// Backs the folder up with the engine and uploads its archives as the service does.
        /// </summary>
        void Backup(string volume)
        {
            // Settings for one volume, stored in SyncDb before the engine runs so that its manual
            // session backs up exactly this folder.
            var settings = new ClientSettings { NextBackupStartTime = Utilities.CurrentTime() + 3600 };
            settings.Volumes.Add(new Volume { MountPoint = volume, SelectedForBackup = true });
            var db = new SyncDb();
            Assert.True(db.OpenDb());
            db.SaveSettings(settings);
            string ticket;
            // The engine gets its own client channel on m_Server's block, and it must initialize
            // before RunBackupSession. The ticket is read before the using disposes the engine.
            using (var engine = new OnlineBackup { m_AuthToken = m_Token, m_BackupType = BackupType.Manual, m_IpcChannel = new IpcChannel(false) })
            {
                Assert.Equal(0, engine.m_IpcChannel.Initialize());
                Assert.Equal(0, engine.RunBackupSession());
                ticket = engine.m_BackupTicket;
            }
            // UploadManager uploads the archives on its own thread. The test waits until every
            // sub-session of the ticket is Done, then stops the manager, joins the thread and only
            // then disposes it.
            var manager = new UploadManager(m_Token, m_Server);
            var thread = new Thread(manager.ThreadMain);
            thread.Start();
            // A false result from Member.Wait fails the test instead of letting the upload wait go
            // on.
            Assert.True(Member.Wait(() => db.GetSubSessions(ticket, SessionStatus.All).All(s => s.Status == SessionStatus.Done)));
            manager.StopUploadManager();
            thread.Join();
            manager.Dispose();
            db.CloseDb();
        }

        /// <summary>
        /// Restore.dat as the window writes it for every file of fs.db, restored to target (the
        /// window puts it in place of the drive, the first two characters).
        /// </summary>
        void WriteRestoreDat(string target, params string[] extraLines)
        {
            Directory.CreateDirectory(PathUtils.RestoreConfigPath);
            // fs.db is downloaded with the test's token into the restore config folder and then
            // read directly with SQLite.
            new RwRestore(m_Token, false).DownloadFsDb(Path.Combine(PathUtils.RestoreConfigPath, "fs.db")).Wait();
            var lines = new List<string>();
            using (var db = new SQLiteConnection(string.Format("data source=\"{0}\";Version=3;", Path.Combine(PathUtils.RestoreConfigPath, "fs.db"))))
            {
                db.Open();
                var paths = new Dictionary<long, string>();
                // Maps each path id to its folder text. FileId in FileVersions is "pathId:name",
                // split below into those two parts.
                using (SQLiteDataReader r = new SQLiteCommand("SELECT * FROM Paths", db).ExecuteReader())
                    while (r.Read())
                        paths[Convert.ToInt64(r[0])] = r[1].ToString();
                // lower(hex(...)) turns the stored hash bytes into the lowercase hex text that
                // Restore.dat carries.
                using (SQLiteDataReader r = new SQLiteCommand("SELECT lower(hex(FileHash)) AS Hash, * FROM FileVersions", db).ExecuteReader())
                    while (r.Read())
                    {
                        string[] fileId = r["FileId"].ToString().Split(':');
                        // The eight fields in Restore.dat order. The template id is used only when
                        // FromTemplate is positive, else -1. Substring(2) drops the first two
                        // characters of the stored folder, so "C:\Docs\" with target "/t/out"
                        // becomes "/t/out\Docs\".
                        lines.Add(string.Join("|", r["Hash"], r["Size"], r["CreateTime"], r["LastTime"], r["Attributes"],
                            Convert.ToInt32(r["FromTemplate"]) > 0 ? r["TemplateId"] : -1, target + paths[Convert.ToInt64(fileId[0])].Substring(2), fileId[1]));
                    }
            }
            // Extra lines come after the fs.db lines, so a test can add an entry that no backup
            // holds.
            File.WriteAllLines(Path.Combine(m_Folder.Path, "Restore.dat"), lines.Concat(extraLines));
        }

        /// <summary>
        /// The restore as imbackup.exe runs it, its exit code: with a licence that is not valid
        /// through the gate, else the work behind the gate with the test's own token.
        /// </summary>
        int RunRestore(bool behindTheGate = true)
        {
            // Only Present is set, and the invalid-licence test shows that the gate still fails
            // with this alone.
            m_Server.License.Present = true;
            // TokenControl answers GetAuthToken with m_Token. The endpoint is stopped in finally
            // whatever the restore returns.
            var server = new Server(new TokenControl { Token = m_Token });
            server.Start();
            try
            {
                using (var engine = new RestoreEngine())
                {
                    // RunRestore includes the licence check. The gated path skips it by calling
                    // InitializeIpc and RunRestoreSession directly, in that order.
                    if (!behindTheGate)
                        return engine.RunRestore();
                    Assert.Equal(0, engine.InitializeIpc());
                    return engine.RunRestoreSession();
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void BackedUpFilesComeBackAtTheTargetAndALostOneIsFaulty()
        {
            // Three files: a short text, 5,000,000 random bytes in a subfolder, and an empty file.
            // All get one UTC write time, so the restored times can be compared exactly.
            string volume = Path.Combine(m_Folder.Path, "vol");
            var files = new Dictionary<string, byte[]>
            {
                { "a.txt", System.Text.Encoding.ASCII.GetBytes("hello") },
                { Path.Combine("docs", "big.bin"), new byte[5000000] },
                { "empty.txt", new byte[0] },
            };
            // A fixed seed gives the same content on every run.
            new Random(7).NextBytes(files[Path.Combine("docs", "big.bin")]);
            var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            foreach (var f in files)
            {
                string path = Path.Combine(volume, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, f.Value);
                File.SetLastWriteTimeUtc(path, time);
            }
            Backup(volume);
            string target = Path.Combine(m_Folder.Path, "out");
            // A file whose content no backup holds: the server can give no part of it.
            WriteRestoreDat(target, new string('f', 64) + "|10|0|0|128|-1|" + target + "\\lost|lost.bin");

            Assert.Equal(0, RunRestore());

            // The session still ends as FilesReceived although one file failed, so a faulty file
            // does not fail the whole restore.
            Assert.Equal(RestoreProcessStates.RestoreProcess_FilesReceived, m_Server.Engine.RestoreProcessState);

            foreach (var f in files)
            {
                // Rebuilds the target path the way WriteRestoreDat did: target plus the source
                // path without its first two characters, so "/tmp/vol/a.txt" becomes target +
                // "mp/vol/a.txt".
                string path = target + Path.Combine(volume, f.Key).Substring(2);
                Assert.Equal(f.Value, File.ReadAllBytes(path));
                Assert.Equal(time, File.GetLastWriteTimeUtc(path));
            }
            Assert.False(File.Exists(Path.Combine(target, "lost", "lost.bin")));
            // Three restored, the empty file included. The lost entry counts once as faulty, with
            // its listed size of 10.
            Assert.Equal(3, m_Server.Restore.FilesRestored);
            Assert.Equal(1, m_Server.Restore.FaultyFiles);
            Assert.Equal(10, m_Server.Restore.FaultySize);
        }

        [Fact]
        public void AnInvalidLicenceStopsAtTheGateAnEmptyListEndsAsNoChangesAndEmptyFilesNeedNoDownload()
        {
            // An empty Restore.dat serves two checks: first the gate, then the empty list behind
            // it.
            File.WriteAllText(Path.Combine(m_Folder.Path, "Restore.dat"), "");

            // Through the gate the exit code is -1, and LicenseInvalid is left in the Restore view
            // of the shared block.
            Assert.Equal(-1, RunRestore(false));
            Assert.Equal(RestoreProcessStates.RestoreProcess_Failed, m_Server.Engine.RestoreProcessState);
            Assert.Equal(ErrorCodes.LicenseInvalid, m_Server.Restore.ErrorCode);

            // Behind the gate the same empty list ends as NoChanges with exit code 0.
            Assert.Equal(0, RunRestore());
            Assert.Equal(RestoreProcessStates.RestoreProcess_NoChanges, m_Server.Engine.RestoreProcessState);

            string target = Path.Combine(m_Folder.Path, "out");
            // One entry with the empty-file hash and size 0, its path field without a trailing
            // separator. The file must still appear under target although nothing is downloaded.
            File.WriteAllText(Path.Combine(m_Folder.Path, "Restore.dat"), RestoreDb.EmptyFileHash + "|0|0|0|128|-1|" + target + "|empty.txt");
            Assert.Equal(0, RunRestore());
            Assert.Equal(RestoreProcessStates.RestoreProcess_FilesReceived, m_Server.Engine.RestoreProcessState);
            Assert.True(File.Exists(Path.Combine(target, "empty.txt")));
        }

        /// <summary>
        /// An engine with the restore list and parts given, behind the gate.
        /// </summary>
        RestoreEngine Engine(RestoreDb db)
        {
            // Sets the engine's channel, restore list and downloads folder by field name, so that
            // single steps can be called without a full session start.
            var engine = new RestoreEngine();
            var ipc = new IpcChannel(false);
            Assert.Equal(0, ipc.Initialize());
            Member.Field(engine, "m_IpcChannel").SetValue(engine, ipc);
            Member.Field(engine, "m_RestoreDb").SetValue(engine, db);
            Member.Field(engine, "m_DownloadsFolder").SetValue(engine, m_Downloads);
            return engine;
        }

        /// <summary>
        /// Only the first entry of a hash goes into m_FilesToDownload, so two entries of one hash
        /// share a single download as in a loaded Restore.dat. Attributes are 128 and LastTime is
        /// now.
        /// </summary>
        RestoreFileEntry AddFile(RestoreDb db, string hash, long size, string name, string folder = "out")
        {
            var file = new RestoreFileEntry { Hash = hash, Size = size, FilePath = Path.Combine(m_Folder.Path, folder), Name = name, LastTime = DateTime.UtcNow.ToFileTimeUtc(), Attributes = 128 };
            db.m_FilesToRestore.Add(file);
            if (!db.m_FilesToDownload.ContainsKey(hash))
                db.m_FilesToDownload[hash] = file;
            return file;
        }

        /// <summary>
        /// Writes content to "hash_part.db" in the downloads folder and registers a Received part
        /// whose Size and BytesReceived both equal received. Received may differ from the content
        /// length to model a short file on disk.
        /// </summary>
        FilePart AddPart(RestoreDb db, string hash, int part, byte[] content, long received)
        {
            var p = new FilePart { Hash = hash, Part = part, Size = received, BytesReceived = received, State = ItemState.Received,
                DownloadName = Path.Combine(m_Downloads, hash + "_" + part + ".db") };
            File.WriteAllBytes(p.DownloadName, content);
            db.AddFilePart(p);
            return p;
        }

        [Fact]
        public void PartsAreJoinedOnlyWhenTheirSizesAddUpToTheFile()
        {
            var db = new RestoreDb();
            // File "a" is 10 bytes in two parts added out of order, 6 bytes and then 4. The join
            // must give bytes 1 to 10, so parts are ordered by number and not by the order they
            // were added.
            RestoreFileEntry good = AddFile(db, "a", 10, "a.bin");
            AddPart(db, "a", 1, new byte[] { 5, 6, 7, 8, 9, 10 }, 6);
            AddPart(db, "a", 0, new byte[] { 1, 2, 3, 4 }, 4);
            // The part on disk is one byte short of what was received.
            RestoreFileEntry bad = AddFile(db, "b", 10, "b.bin");
            AddPart(db, "b", 0, new byte[9], 10);
            string asm = Path.Combine(m_Folder.Path, "Restore", "asm");

            using (RestoreEngine engine = Engine(db))
            {
                // The size check fails for "b" and no output file is left behind.
                Assert.Equal(-1, Member.Call(engine, "AssembleFile", bad, asm));
                Assert.False(File.Exists(asm));
                Assert.Equal(0, Member.Call(engine, "AssembleFile", good, asm));
            }

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, File.ReadAllBytes(asm));
            // After a good join the part files of "a" are removed from the downloads folder.
            Assert.Empty(Directory.GetFiles(m_Downloads, "a_*"));
        }

        [Fact]
        public void PartsAndFilesStayInsideTheirFolders()
        {
            var db = new RestoreDb();
            // Used as a hash, "../../evil" would put its part file two levels above the downloads
            // folder.
            string outside = Path.Combine("..", "..", "evil");
            RestoreFileEntry escaping = AddFile(db, outside, 5, "e.bin");
            AddFile(db, "c", 5, "c.bin");

            using (RestoreEngine engine = Engine(db))
            {
                Member.Field(engine, "m_RestoreSession").SetValue(engine, new RestoreSession(m_Token));
                // The two parts are fed in as the server would list them. Part "c" is registered
                // inside m_Downloads, while the escaping hash is refused and its file marked
                // Faulty.
                Member.Call(engine, "InspectAndAddPart", new FilePart { Id = 1, Hash = "c", Part = 0, Size = 5, Status = "Ready" });
                Member.Call(engine, "InspectAndAddPart", new FilePart { Id = 2, Hash = outside, Part = 0, Size = 5, Status = "Ready" });
                string asm = Path.Combine(m_Folder.Path, "asm");
                File.WriteAllText(asm, "hello");
                // A name of "../x.bin" would leave the out folder. RestoreFile returns -1 and
                // writes nothing beside it.
                Assert.Equal(-1, Member.Call(engine, "RestoreFile", new RestoreFileEntry { FilePath = Path.Combine(m_Folder.Path, "out"), Name = Path.Combine("..", "x.bin") }, asm));
            }

            // Only the "c" part was registered, and its path resolves to c_0.db inside the
            // downloads folder.
            Assert.Equal(Path.Combine(m_Downloads, "c_0.db"), Path.GetFullPath(db.m_FileParts.Single().DownloadName));
            Assert.Equal(ItemState.Faulty, escaping.State);
            Assert.False(File.Exists(Path.Combine(m_Folder.Path, "x.bin")));
        }

        [Fact]
        public void AFileThatCannotBeAssembledIsFaultyAndTheOthersAreRestored()
        {
            var db = new RestoreDb();
            // File "a" has its part. File "b" has two entries, out and copy, whose single part
            // file is deleted so that neither can be assembled.
            AddFile(db, "a", 3, "a.bin").State = ItemState.Received;
            AddPart(db, "a", 0, new byte[] { 1, 2, 3 }, 3);
            AddFile(db, "b", 4, "b.bin").State = ItemState.Received;
            AddFile(db, "b", 4, "b.bin", "copy");
            File.Delete(AddPart(db, "b", 0, new byte[4], 4).DownloadName);

            using (RestoreEngine engine = Engine(db))
                Member.Call(engine, "CheckReadyFiles");

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(m_Folder.Path, "out", "a.bin")));
            // One restored and two faulty: both entries of "b" fail together because they share
            // one hash.
            Assert.Equal(1, db.GetRestoredFileCount());
            Assert.Equal(2, db.GetFaultyFileCount());
            Assert.False(File.Exists(Path.Combine(m_Folder.Path, "out", "b.bin")));
        }

        [Fact]
        public void APartThatComesBackWithTheWrongSizeEndsFaultyAfterItsTries()
        {
            string volume = Path.Combine(m_Folder.Path, "vol");
            Directory.CreateDirectory(volume);
            File.WriteAllText(Path.Combine(volume, "a.txt"), "hello");
            Backup(volume);
            var db = new RestoreDb();
            string hash;
            // SHA-256 of "hello" as lowercase hex, the form in which the session finds this
            // content's part below.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes("hello"))).Replace("-", "").ToLower();
            RestoreFileEntry file = AddFile(db, hash, 5, "a.txt");
            var session = new RestoreSession(m_Token);
            // A session on the server: start it, set its id, list the file to download, then send
            // StartFiles so its parts become ready.
            string restoreId = session.StartSession().RestoreId;
            session.SetRestoreId(restoreId);
            session.AddFileList(db.GetListOfDownloadFiles());
            session.SendCommand("StartFiles");
            // The server lists a size that its part does not have.
            FilePart part = session.GetReadyFileParts().PartList.Single();
            // The listed size becomes 4 while the stored content is 5 bytes.
            part.Size = 4;
            part.DownloadName = Path.Combine(m_Downloads, "a_0.db");
            db.AddFilePart(part);

            // The size mismatch ends with both the part and its file marked Faulty, which is
            // checked after the session is ended.
            new PartDownloader(m_Token, restoreId, 0, db, new Logging()).DownloadPart(part);
            session.EndSession();

            Assert.Equal(ItemState.Faulty, part.State);
            Assert.Equal(ItemState.Faulty, file.State);
        }

        [Fact]
        public void TheAssemblyLoopEndsWhenNoFileWaitsOrTheServerStopsExecuting()
        {
            var db = new RestoreDb();
            RestoreFileEntry file = AddFile(db, "a", 3, "a.bin");
            var session = new RestoreSession(m_Token);
            session.SetRestoreId(session.StartSession().RestoreId);
            // StartFiles stays executing while the session lives. StartSession is used as a
            // command that no longer executes.
            int startFiles = session.SendCommand("StartFiles").CommandId;
            int executed = session.SendCommand("StartSession").CommandId;
            // The try counter lives in unmanaged memory and is passed as an IntPtr, so the method
            // can update it in place and the test can read it back.
            IntPtr tries = Marshal.AllocHGlobal(4);
            try
            {
                using (RestoreEngine engine = Engine(db))
                {
                    Member.Field(engine, "m_RestoreSession").SetValue(engine, session);
                    // Set to 10, so one more answer of "not executing" takes it past ten.
                    Marshal.WriteInt32(tries, 10);
                    // StartFiles still executing: go on, the tries untouched.
                    Assert.False((bool)Member.Call(engine, "ShouldStopAssembly", startFiles, tries));
                    Assert.Equal(10, Marshal.ReadInt32(tries));
                    // A command that is no longer executing, once more than ten times: stop.
                    Assert.True((bool)Member.Call(engine, "ShouldStopAssembly", executed, tries));
                    Assert.Equal(11, Marshal.ReadInt32(tries));
                    // No file waits for parts: stop, whatever the server says.
                    file.State = ItemState.Received;
                    // With no file waiting, the counter stays 0, since the stop comes before any
                    // check of the command.
                    Marshal.WriteInt32(tries, 0);
                    Assert.True((bool)Member.Call(engine, "ShouldStopAssembly", startFiles, tries));
                    Assert.Equal(0, Marshal.ReadInt32(tries));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tries);
                session.EndSession();
            }
        }

        [Fact]
        public void AStartFilesSentAgainIsFollowedAndNoCommandIsWaitedOnForever()
        {
            var db = new RestoreDb();
            AddFile(db, "a", 3, "a.bin");
            var session = new RestoreSession(m_Token);
            session.SetRestoreId(session.StartSession().RestoreId);
            // The same array is passed to every call. A value the method writes back into args[0]
            // is then used by the next call, which is how it follows the resent StartFiles.
            var args = new object[] { session.SendCommand("StartSession").CommandId, Marshal.AllocHGlobal(4) };
            Marshal.WriteInt32((IntPtr)args[1], 0);
            try
            {
                using (RestoreEngine engine = Engine(db))
                {
                    Member.Field(engine, "m_RestoreSession").SetValue(engine, session);
                    // The command is executed, no longer executing: StartFiles is sent again, and
                    // the next check asks for that one, which is executing.
                    Assert.False((bool)Member.Call(engine, "ShouldStopAssembly", args));
                    Assert.False((bool)Member.Call(engine, "ShouldStopAssembly", args));
                    // The first call resent StartFiles and counted one try, and the second call
                    // found that command executing.
                    Assert.Equal(1, Marshal.ReadInt32((IntPtr)args[1]));
                    // The session ends, so StartFiles is executed and cannot be sent again.
                    session.EndSession();
                    // Waiting for "Executing" on a command that will not run again returns -1
                    // within 30 seconds instead of blocking.
                    Task<object> wait = Task.Run(() => Member.Call(engine, "WaitForCommandStatus", args[0], "Executing"));
                    Assert.True(wait.Wait(30000));
                    Assert.Equal(-1, wait.Result);
                    // After the session ends, the check returns false within 5 seconds and counts
                    // a second try, without waiting on the command.
                    wait = Task.Run(() => Member.Call(engine, "ShouldStopAssembly", args));
                    Assert.True(wait.Wait(5000));
                    Assert.False((bool)wait.Result);
                    Assert.Equal(2, Marshal.ReadInt32((IntPtr)args[1]));
                }
            }
            finally
            {
                // Freed in finally even when an assertion fails.
                Marshal.FreeHGlobal((IntPtr)args[1]);
            }
        }
    }
}
