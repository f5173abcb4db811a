/*
 * Exercises SyncDb against a fresh data folder for each test: the constructor opens the database,
 * and Dispose closes it before the folder is disposed. The tests check three things. Settings and
 * info caches survive a close and reopen. Notifications are kept apart for the tray and the
 * window. A backup session, its sub-session and its archives are booked through to the end. One
 * test ages a notification by writing its time straight into sync.db through SQLite.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Xunit;

namespace Telmetra.Tests
{
    public class SyncDbTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order, so the data folder exists before SyncDb is
        /// constructed.
        /// </summary>
        readonly DataFolder m_Folder = new DataFolder();
        readonly SyncDb m_Db = new SyncDb();

        public SyncDbTests()
        {
            Assert.True(m_Db.OpenDb());
        }

        public void Dispose()
        {
            m_Db.CloseDb();
            m_Folder.Dispose();
        }

        [Fact]
        public void SettingsAndCachesSurviveReopening()
        {
            Assert.Null(m_Db.GetSettings());
            Assert.Null(m_Db.GetLicense());

            var settings = new ClientSettings { NextBackupStartTime = 1700000000, EnableAutoBackup = true, GlobalLogLevel = LogLevel.Debug };
            settings.ExcludeFolders.Add(@"C:\Temp");
            m_Db.SaveSettings(settings);
            // The licence and server caches are written with UpdateInfo, whose keys are new at first.
            m_Db.UpdateInfo(SyncDb.Keys.License, new LicenseInfo { ExpiryDate = "2030-01-01T00:00:00+00:00", IsTrial = true }.ToJson());
            m_Db.UpdateInfo(SyncDb.Keys.ServerList, "list");
            m_Db.CloseDb();

            // A second SyncDb instance reads back what the first one wrote, so these assertions
            // check what was stored in the database file.
            var db = new SyncDb();
            Assert.True(db.OpenDb());
            var read = db.GetSettings();
            Assert.Equal(1700000000, read.NextBackupStartTime);
            Assert.True(read.EnableAutoBackup);
            Assert.Equal(LogLevel.Debug, read.GlobalLogLevel);
            Assert.Equal(new[] { @"C:\Temp" }, read.ExcludeFolders.ToArray());
            Assert.Equal("2030-01-01T00:00:00+00:00", db.GetLicense().ExpiryDate);
            Assert.True(db.GetLicense().IsTrial);
            Assert.Equal("list", db.GetInfo(SyncDb.Keys.ServerList));
            db.CloseDb();
        }

        [Fact]
        public void NotificationsAreKeptApartForTrayAndWindowAndOldTrayOnesGo()
        {
            m_Db.AddBothNotifications(new Notification(NotificationType.Failure, "Backup failed", "old", true));
            m_Db.AddBothNotifications(new Notification(NotificationType.Info, "Backup completed", "new", true));
            // Moves the "old" row two days into the past by updating its Time column directly in
            // sync.db, ahead of the age-based cleanup below.
            using (var conn = new SQLiteConnection(string.Format("data source=\"{0}\";Version=3;", PathUtils.TelmetraSyncDbFile)))
            using (var cmd = new SQLiteCommand("UPDATE Notifications SET Time=@time WHERE Message='old'", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@time", DateTime.Now.AddDays(-2));
                cmd.ExecuteNonQuery();
            }

            // Only the tray list loses the aged notification; the window list below still holds
            // both, newest first.
            m_Db.DeleteOldTrayNotifications();

            var tray = m_Db.GetTrayNotifications();
            Assert.Equal(new[] { "new" }, tray.Select(n => n.Message).ToArray());
            // A notification added as Info reads back with the type Information.
            Assert.Equal(NotificationType.Information, tray[0].Type);
            var window = m_Db.GetUINotifications();
            Assert.Equal(new[] { "new", "old" }, window.Select(n => n.Message).ToArray());

            // Deleting the window copy of "new" by its id leaves its tray copy in place.
            // DeleteAllNotifications(false) then clears only the window list, as the last two
            // asserts show.
            m_Db.DeleteNotification(window[0].Id);
            Assert.Single(m_Db.GetUINotifications());
            m_Db.DeleteAllNotifications(false);
            Assert.Empty(m_Db.GetUINotifications());
            Assert.Single(m_Db.GetTrayNotifications());
        }

        [Fact]
        public void SessionSubSessionAndArchivesAreBookedUntilTheEnd()
        {
            const string ticket = "0b7f6c4e-1111-4a55-9d7b-2f0c8d1e0001";
            const string sub = "0b7f6c4e-2222-4a55-9d7b-2f0c8d1e0002";
            Assert.NotNull(m_Db.StartSession(ticket, 1700000000, 5, "Manual"));
            Assert.Equal(ticket, m_Db.LastBackupSession().Id);
            Assert.True(m_Db.StartSubSession(ticket, sub, 5));
            // Both archives, sequence 5 and 6, start as Created. Flagging 5 moves it to Uploaded
            // and raises the sub-session's ArchSent to 1.
            m_Db.AddArchive(sub, 5, "imarch_abcd000005.ima", 100);
            m_Db.AddArchive(sub, 6, "imarch_abcd000006.ima", 200);

            m_Db.FlagArchiveUploaded(sub, 5);
            Assert.Equal(1, m_Db.CountSubSessionArchives(sub, ArchStatus.Uploaded));
            Assert.Equal(1, m_Db.CountSubSessionArchives(sub, ArchStatus.Created));
            Assert.Equal(1, m_Db.GetSubSessionById(sub).ArchSent);

            m_Db.EndSubSession(sub, 6);
            var subSession = m_Db.GetSubSessionById(sub);
            Assert.Equal(SessionStatus.Ended, subSession.Status);
            Assert.Equal(6, subSession.EndSeq);

            // Once the session is completed, LastBackupSession returns null, so it reports only a
            // session that is still open.
            m_Db.EndSession(ticket, 6, 2);
            var session = m_Db.GetSessionById(ticket);
            Assert.Equal(SessionStatus.Completed, session.Status);
            Assert.Equal(6, session.EndSeq);
            Assert.Null(m_Db.LastBackupSession());
        }
    }
}
