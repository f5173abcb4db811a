/*
 * Tests of the online backup engine. Each test gets a new instance with its own data folder,
 * volume folder, server IpcChannel and token, all released in Dispose. A test writes files into
 * the volume, saves the settings to SyncDb and runs an OnlineBackup that talks to the test's
 * server channel over a client channel. It then checks the engine state and counters seen through
 * that server channel, the staged archives, the SyncDb session rows and the notifications.
 * Archives are parsed record by record, and each file is rebuilt from its block records to prove
 * its bytes were staged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Telmetra.Backup;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Telmetra.Lib;
using Xunit;
using Utilities = Telmetra.Lib.Utilities;

namespace Telmetra.Tests
{
    /// <summary>
    /// The online backup behind the licence gate: a token of the test's own, a folder of files as
    /// the backup volume, the service's shared block hosted here and the BackupCloud stand-in
    /// (HTTPS on 443, its names mapped to 127.0.0.1) as the server.
    /// </summary>
    public class BackupTests : IClassFixture<BackupCloudServer>, IDisposable
    {
        readonly DataFolder m_Folder = new DataFolder();
        /// <summary>
        /// The server side of the IPC channel; engines connect with a client channel (false). Its
        /// Engine, Backup and Control blocks are what tests read and set.
        /// </summary>
        readonly IpcChannel m_Server = new IpcChannel(true);
        readonly string m_Token = "test-" + Guid.NewGuid().ToString("N");
        readonly string m_Volume;
        /// <summary>
        /// Auto backup is on with its next start an hour ahead; tests change these settings before
        /// NewEngine writes them.
        /// </summary>
        readonly ClientSettings m_Settings = new ClientSettings { EnableAutoBackup = true, NextBackupStartTime = Utilities.CurrentTime() + 3600 };
        /// <summary>
        /// The ticket of the last session Run made, used to look up its SyncDb rows.
        /// </summary>
        string m_Ticket;

        public BackupTests()
        {
            Assert.Equal(0, m_Server.Initialize());
            m_Volume = Path.Combine(m_Folder.Path, "vol");
            Directory.CreateDirectory(m_Volume);
            // The folder is the only volume and is selected, so files written under it are the
            // backup's input.
            m_Settings.Volumes.Add(new Volume { MountPoint = m_Volume, SelectedForBackup = true });
        }

        public void Dispose()
        {
            m_Server.Dispose();
            m_Folder.Dispose();
        }

        OnlineBackup NewEngine(BackupType type)
        {
            // Settings, including a test's changes to m_Settings, reach the engine only through
            // SyncDb; the engine is given no settings object.
            var db = new SyncDb();
            Assert.True(db.OpenDb());
            db.SaveSettings(m_Settings);
            db.CloseDb();
            var engine = new OnlineBackup { m_AuthToken = m_Token, m_BackupType = type, m_IpcChannel = new IpcChannel(false) };
            Assert.Equal(0, engine.m_IpcChannel.Initialize());
            return engine;
        }

        int Run(BackupType type = BackupType.Manual)
        {
            using (OnlineBackup engine = NewEngine(type))
            {
                int hr = engine.RunBackupSession();
                // Read before the using block disposes the engine.
                m_Ticket = engine.m_BackupTicket;
                return hr;
            }
        }

        byte[] Write(string name, byte[] content)
        {
            string path = Path.Combine(m_Volume, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return content;
        }

        static byte[] RandomBytes(int size)
        {
            var bytes = new byte[size];
            // Seeded with the size, so equal sizes give equal bytes and every run of a test writes
            // the same content.
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        string[] Archives()
        {
            // The staged archives in the default stage path; tests compare lists of them before
            // and after a run.
            return Directory.GetFiles(PathUtils.DefaultStagePath, "imarch_*.ima");
        }

        class Record
        {
            public string File, Block;
            public long Offset;
            public byte[] Data;
        }

        /// <summary>
        /// The records of staged archives, read as StageWriter documents the format.
        /// </summary>
        static List<Record> Records(IEnumerable<string> archives)
        {
            var records = new List<Record>();
            foreach (string archive in archives)
            {
                using (var r = new BinaryReader(File.OpenRead(archive)))
                {
                    // A 20-byte header: the magic, an int, a long and the record count.
                    Assert.Equal(0x31414D49u, r.ReadUInt32());
                    r.ReadInt32();
                    r.ReadInt64();
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        // Each record holds the file's SHA-256 (32 bytes), its offset, the length,
                        // the block's hash (32 bytes) and a stored flag. Hashes are kept as Base64
                        // to match Hash().
                        var rec = new Record { File = Convert.ToBase64String(r.ReadBytes(32)), Offset = r.ReadInt64() };
                        int length = r.ReadInt32();
                        rec.Block = Convert.ToBase64String(r.ReadBytes(32));
                        // Data follows only when the flag is 1; otherwise the block's bytes are in
                        // another record.
                        rec.Data = (r.ReadByte() == 1) ? r.ReadBytes(length) : null;
                        records.Add(rec);
                    }
                }
            }
            return records;
        }

        static string Hash(byte[] content)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(content));
        }

        /// <summary>
        /// A file's content rebuilt from the records, as the server cuts it out.
        /// </summary>
        static byte[] Rebuild(List<Record> records, byte[] content)
        {
            // Each block's bytes come from its first stored copy. If a record's block has no
            // stored copy anywhere, the lookup below throws KeyNotFoundException.
            var blocks = records.Where(x => x.Data != null).GroupBy(x => x.Block).ToDictionary(g => g.Key, g => g.First().Data);
            var file = new MemoryStream();
            foreach (Record rec in records.Where(x => x.File == Hash(content)).OrderBy(x => x.Offset))
            {
                // Blocks are written at their offsets, so the result's length is the furthest end
                // written. A file with no records gives an empty array.
                file.Position = rec.Offset;
                file.Write(blocks[rec.Block], 0, blocks[rec.Block].Length);
            }
            return file.ToArray();
        }

        [Fact]
        public void BackupStagesArchivesSendsTheSnapshotAndEndsTheSession()
        {
            byte[] a = Write("a.txt", System.Text.Encoding.ASCII.GetBytes("hello"));
            byte[] b = Write(Path.Combine("docs", "b.bin"), RandomBytes(10000));
            Write("empty.txt", new byte[0]);
            long before = Utilities.CurrentTime();

            Assert.Equal(0, Run());

            Assert.Equal(BackupProcessStates.FINISHED, m_Server.Engine.BackupProcessState);
            List<Record> records = Records(Archives());
            Assert.Equal(a, Rebuild(records, a));
            Assert.Equal(b, Rebuild(records, b));
            var db = new SyncDb();
            Assert.True(db.OpenDb());
            Assert.Equal(SessionStatus.Completed, db.GetSessionById(m_Ticket).Status);
            BackupSubSession sub = db.GetSubSessions(m_Ticket, SessionStatus.All).Single();
            Assert.Equal(SessionStatus.Completed, sub.Status);
            Assert.Equal(Archives().Length, db.CountSubSessionArchives(sub.Id, ArchStatus.Created));
            Assert.Contains(db.GetNotifications(true), n => n.Title == "Telmetra backup completed" && n.Type == NotificationType.Success);
            db.CloseDb();
            Assert.InRange(Settings.LastBackupTime, before, Utilities.CurrentTime());
            // 5 bytes of a.txt, 10000 of b.bin and 0 of empty.txt.
            Assert.Equal(10005, Settings.LastBackupSize);
            // The run leaves no snapshot file behind in the data folder.
            Assert.Empty(Directory.GetFiles(m_Folder.Path, "Snapshot_*.dat"));
        }

        [Fact]
        public void UnchangedFilesAreNotStagedAgain()
        {
            Write("a.bin", RandomBytes(5000));
            Assert.Equal(0, Run());
            int archives = Archives().Length;

            Assert.Equal(0, Run());

            // The second run finds nothing new: no archive is added, and the one file is counted
            // but not written.
            Assert.Equal(BackupProcessStates.FINISHED_NO_NEW, m_Server.Engine.BackupProcessState);
            Assert.Equal(archives, Archives().Length);
            Assert.Equal(1, m_Server.Backup.TotalFiles);
            Assert.Equal(0, m_Server.Backup.FilesToWrite);
        }

        [Fact]
        public void AChangedFileStagesOnlyItsChangedBlock()
        {
            byte[] content = Write("c.bin", RandomBytes(3 * 4096));
            Assert.Equal(0, Run());
            string[] first = Archives();
            // Byte 5000 lies in the second 4096-byte block (4096 to 8191).
            content[5000] ^= 0xFF;
            Write("c.bin", content);
            // The write time is moved a minute ahead, so the second run sees a newer time than the
            // first.
            File.SetLastWriteTimeUtc(Path.Combine(m_Volume, "c.bin"), DateTime.UtcNow.AddMinutes(1));

            Assert.Equal(0, Run());

            List<Record> added = Records(Archives().Except(first));
            // One record for each of the 3 blocks; only the changed block at 4096 carries data.
            Assert.Equal(3, added.Count);
            Assert.Equal(4096, added.Single(x => x.Data != null).Offset);
            // Needs the first run's archives as well, since the two unchanged blocks are stored
            // only there.
            Assert.Equal(content, Rebuild(Records(Archives()), content));
        }

        [Fact]
        public void RepeatedBlocksAreStagedOnce()
        {
            byte[] block = RandomBytes(4096);
            byte[] content = block.Concat(block).Concat(block).Concat(RandomBytes(100)).ToArray();
            Write("d.bin", content);

            Assert.Equal(0, Run());

            List<Record> records = Records(Archives());
            // Records at 0, 4096, 8192 and 12288; the repeated block is stored once and the
            // 100-byte tail once.
            Assert.Equal(4, records.Count);
            Assert.Equal(2, records.Count(x => x.Data != null));
            Assert.Equal(content, Rebuild(records, content));
        }

        [Fact]
        public void ExcludedFilesFoldersAndTypesAreSkipped()
        {
            byte[] keep = Write("keep.txt", RandomBytes(10));
            Write("skip.tmp", RandomBytes(11));
            Write(Path.Combine("skipdir", "x.txt"), RandomBytes(12));
            Write("secret.txt", RandomBytes(13));
            // pagefile.sys is in none of the exclude lists, yet only one file is counted below.
            Write("pagefile.sys", RandomBytes(14));
            m_Settings.ExcludeFileTypes.Add("*.tmp");
            m_Settings.ExcludeFolders.Add(Path.Combine(m_Volume, "skipdir"));
            m_Settings.ExcludeFiles.Add(Path.Combine(m_Volume, "secret.txt"));

            Assert.Equal(0, Run());

            Assert.Equal(1, m_Server.Backup.TotalFiles);
            Assert.Equal(new[] { Hash(keep) }, Records(Archives()).Select(x => x.File).Distinct());
        }

        [Fact]
        public void PauseHoldsTheBackupUntilResume()
        {
            Write("a.bin", RandomBytes(100));
            // The pause flag is set before the run starts, so the engine pauses on its own.
            m_Server.Control.PauseBackup = 1;

            Task<int> run = Task.Run(() => Run());

            Assert.True(SpinWait.SpinUntil(() => m_Server.Engine.BackupProcessState == BackupProcessStates.PAUSED, 30000));
            // After half a second the run must still be held.
            Thread.Sleep(500);
            Assert.False(run.IsCompleted);
            m_Server.Control.ResumeBackup = 1;
            Assert.True(run.Wait(60000));
            Assert.Equal(0, run.Result);
            // The engine clears the resume flag once it resumes.
            Assert.Equal(0, m_Server.Control.ResumeBackup);
        }

        [Fact]
        public void AbortEndsTheBackupAsAborted()
        {
            Write("a.bin", RandomBytes(100));
            m_Server.Control.AbortProcess = 1;

            // Automatic type, so the aborted run is reported as a scheduled backup.
            Assert.Equal(-1, Run(BackupType.Automatic));

            Assert.Equal(BackupProcessStates.Aborted, m_Server.Engine.BackupProcessState);
            var db = new SyncDb();
            Assert.True(db.OpenDb());
            Assert.Equal(SessionStatus.Aborted, db.GetSessionById(m_Ticket).Status);
            // The message names UserAborted as the reason.
            Assert.Contains(db.GetNotifications(true), n => n.Title == "Scheduled backup aborted" && n.Message.Contains("UserAborted"));
            db.CloseDb();
        }

        class StageTestEngine : OnlineBackup
        {
            /// <summary>
            /// Exposes the protected wait for room in the stage to the test.
            /// </summary>
            public int WaitForStage()
            {
                return CheckAndWaitForStageFree(false);
            }
        }

        [Fact]
        public void TheStageSlotWaitsUntilTheStagedArchivesLeaveRoom()
        {
            using (var engine = new StageTestEngine { m_IpcChannel = new IpcChannel(false), m_Settings = new ClientSettings { MaxBackupStageSize = 100 } })
            {
                Assert.Equal(0, engine.m_IpcChannel.Initialize());
                engine.m_BackupLog = new ProcessLog(EngineType.BACKUP, Path.Combine(m_Folder.Path, "Telmetra.log"));
                engine.m_BackupWriter = new StageWriter(4096, "ticket", "ABC", engine.m_Logger);
                // The writer gets the same 100-byte limit as the settings.
                Assert.Equal(0, engine.m_BackupWriter.Initialize(m_Token, 100, null));
                string staged = Path.Combine(PathUtils.DefaultStagePath, "imarch_XYZ1.ima");
                // 90 staged bytes and the header of the next archive do not fit in 100.
                File.WriteAllBytes(staged, new byte[90]);
                // While waiting the engine switches to UPLOADING_FINAL and then restores the state
                // it found. WRITE_FP is set here so that restore can be checked.
                m_Server.Engine.BackupProcessState = BackupProcessStates.WRITE_FP;

                Task<int> wait = Task.Run(() => engine.WaitForStage());

                Assert.True(SpinWait.SpinUntil(() => m_Server.Engine.BackupProcessState == BackupProcessStates.UPLOADING_FINAL, 10000));
                Assert.False(wait.IsCompleted);
                File.Delete(staged);
                Assert.True(wait.Wait(10000));
                // Returns 1 once the file is deleted and the stage has room.
                Assert.Equal(1, wait.Result);
                Assert.Equal(BackupProcessStates.WRITE_FP, m_Server.Engine.BackupProcessState);
                engine.m_BackupLog.Close();
            }
        }

        [Fact]
        public void RescheduleMovesAPastStartByWholeIntervals()
        {
            var control = new IpcControlTests.TestControl();
            // A server backed by TestControl, so settings the engine saves land in control.Saved.
            var server = new Server(control);
            server.Start();
            try
            {
                // Every 2 days (the number is one less than the interval), last due 3 days and an
                // hour ago: one interval is still past, the next is 23 hours ahead.
                long start = Utilities.MakeTime(DateTime.Now.AddDays(-3).AddHours(-1));
                m_Settings.NextBackupStartTime = start;
                m_Settings.AutoBackupRepeateUnit = 1;
                m_Settings.AutoBackupRepeateNumber = 1;
                using (OnlineBackup engine = NewEngine(BackupType.Automatic))
                {
                    engine.m_SyncDb = new SyncDb();
                    Assert.True(engine.m_SyncDb.OpenDb());
                    // RescheduleBackup is a non-public instance method of BackupEngine. If it is
                    // renamed, GetMethod returns null and this line throws at run time, not at
                    // compile time.
                    typeof(BackupEngine).GetMethod("RescheduleBackup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(engine, null);
                    engine.m_SyncDb.CloseDb();
                }

                // From the start, 2 days still lies in the past; 4 days is the first future time,
                // 23 hours from now.
                Assert.Equal(Utilities.MakeTime(Utilities.GetDateTime(start).AddDays(4)), control.Saved.NextBackupStartTime);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
