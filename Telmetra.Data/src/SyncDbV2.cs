/*
 * Creates, opens and closes the SQLite file that stores sessions, sub-sessions, archives,
 * notifications and key/value info. OpenDb makes sure the folder exists and builds the schema on
 * first use through CreateDb. When the process runs as an administrator, it widens file access
 * through FixDbPermissions and HasWritePermissionOnSyncDb. It then keeps an open connection in
 * m_Connection. CloseDb commits any transaction held in m_Transaction before closing that
 * connection.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telmetra.Data
{
    public class SyncDbV2
    {
        /// <summary>
        /// Set by OpenDb and cleared to null by CloseDb.
        /// </summary>
        private SQLiteConnection m_Connection;
        private SQLiteTransaction m_Transaction;
        private string m_ConnectionString;

        public bool OpenDb()
        {
            if (!Directory.Exists(PathUtils.TelmetraDbPath))
            {
                Directory.CreateDirectory(PathUtils.TelmetraDbPath);
            }

            // If we need to create the database
            bool createDb = !File.Exists(PathUtils.TelmetraSyncDbV2File);

            // Whether the file exists is checked before any connection is made, because opening a
            // connection creates an empty file. Version=3 selects the SQLite 3 format.
            m_ConnectionString = String.Format("data source=\"{0}\";Version=3;", PathUtils.TelmetraSyncDbV2File);

            try
            {
                // Create the connection and generate db file if need to
                if (createDb)
                {
                    // This first connection only builds the schema; the using block disposes it,
                    // and a new connection is opened below for normal use.
                    using (m_Connection = new SQLiteConnection(m_ConnectionString))
                    {
                        try
                        {
                            m_Connection.Open();
                            CreateDb();
                            m_Connection.Close();
                        }
                        catch (Exception)
                        {
                            // A half-built file is removed, so that the next open creates it again.
                            m_Connection.Close();
                            File.Delete(PathUtils.TelmetraSyncDbV2File);
                            // The rethrow reaches the outer catch, so OpenDb returns false after
                            // removing the file.
                            throw;
                        }
                    }
                }

                // Fix the database permissions for all users
                var usr = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                // Access rules are changed only when the current process identity is in the
                // Administrators role; otherwise the file is opened with its rules unchanged.
                bool isAdmin = usr.IsInRole(WindowsBuiltInRole.Administrator);
                
                if (isAdmin)
                {
                    FixDbPermissions();
                }

                // Connect to the database (in read/write mode)
                m_Connection = new SQLiteConnection(m_ConnectionString);
                m_Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                // Every failure in creation or opening ends here as false, so callers must check
                // the result before using the instance.
                return false;
            }
        }

        public void CloseDb()
        {
            // A pending transaction is committed, not rolled back, so closing keeps the work done
            // in it.
            if (m_Transaction != null)
            {
                m_Transaction.Commit();
                m_Transaction = null;
            }

            if (m_Connection != null)
            {
                m_Connection.Close();
                m_Connection = null;
            }
        }

        /// <summary>
        /// Runs on the connection opened in OpenDb. Info must exist before its two seed rows are
        /// inserted.
        /// </summary>
        private void CreateDb()
        {
            string sSessions =
                "CREATE TABLE Sessions (Id TEXT(36) PRIMARY KEY NOT NULL, StartTime INTEGER NOT NULL, " +
                "StartSeq INTEGER NOT NULL, EndTime INTEGER NULL, EndSeq INTEGER NULL, Code TEXT NOT NULL, Status TEXT NOT NULL, " +
                "NumArch INTEGER NULL, ActiveTime INTEGER NULL, InActiveTime INTEGER NULL)";

            string sSubSessions =
                "CREATE TABLE SubSessions (Id TEXT(36) PRIMARY KEY NOT NULL, Session TEXT(36) NOT NULL, " +
                "StartSeq INTEGER NOT NULL, EndSeq INTEGER NULL, Status TEXT NOT NULL, ArchSent INTEGER DEFAULT 0, ArchReceived INTEGER DEFAULT 0, " +
                "ArchSynced INTEGER DEFAULT 0, CONSTRAINT \"fk_sub_ses\" FOREIGN KEY (Session) REFERENCES Sessions (Id) ON DELETE RESTRICT ON UPDATE RESTRICT)";

            string sArchives =
                "CREATE TABLE Archives (Id INTEGER PRIMARY KEY NOT NULL, SubSessionId TEXT(36) NOT NULL, " +
                "Name TEXT NOT NULL, Size INTEGER NOT NULL, Status TEXT NOT NULL)";

            string sNotifications =
                "CREATE TABLE Notifications (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, Time INTEGER NOT NULL, " +
                "Type TEXT NOT NULL, Title TEXT NOT NULL, Message TEXT NOT NULL, IsTray INTEGER NOT NULL)";

            string sInfo =
                "CREATE TABLE Info (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL)";

            using (SQLiteCommand cmdCreate = new SQLiteCommand(m_Connection))
            {
                cmdCreate.CommandText = sSessions;
                cmdCreate.ExecuteNonQuery();

                cmdCreate.CommandText = sSubSessions;
                cmdCreate.ExecuteNonQuery();

                cmdCreate.CommandText = sArchives;
                cmdCreate.ExecuteNonQuery();

                cmdCreate.CommandText = sNotifications;
                cmdCreate.ExecuteNonQuery();

                cmdCreate.CommandText = sInfo;
                cmdCreate.ExecuteNonQuery();

                // Seeds the Version and LastBackupServer keys so both rows exist from creation.
                // Key is the primary key, so repeating these inserts on the same file would fail.
                cmdCreate.CommandText = "INSERT INTO Info (Key, Value) VALUES('Version','1.0.0')";
                cmdCreate.ExecuteNonQuery();

                cmdCreate.CommandText = "INSERT INTO Info (Key, Value) VALUES('LastBackupServer','')";
                cmdCreate.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Grants the Everyone group Modify on the file when it lacks write access. Modify includes
        /// Write, so after a successful grant the check passes on a later open, unless an Everyone
        /// Deny rule is met first. Errors are swallowed so OpenDb still goes on to open the file.
        /// </summary>
        private static void FixDbPermissions()
        {
            string dbFile = PathUtils.TelmetraSyncDbV2File;
            if (!File.Exists(dbFile))
            {
                return;
            }

            if (HasWritePermissionOnSyncDb())
            {
                return;
            }

            try
            {
                FileSecurity security = File.GetAccessControl(dbFile);
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                FileSystemAccessRule rule = new FileSystemAccessRule(everyone, FileSystemRights.Modify, AccessControlType.Allow);
                security.AddAccessRule(rule);

                File.SetAccessControl(dbFile, security);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when the first Everyone rule carrying all Write bits is an Allow rule.
        /// A Deny met first, no such rule, or any error gives false. Rules are requested as
        /// SecurityIdentifier values, inherited ones included, so IdentityReference.Value is a SID
        /// string comparable with everyone.Value.
        /// </summary>
        private static bool HasWritePermissionOnSyncDb()
        {
            bool everyoneAllow = false;
            bool everyoneDeny = false;

            try
            {
                FileSecurity fileSecurity = File.GetAccessControl(PathUtils.TelmetraSyncDbV2File);
                if (fileSecurity == null)
                {
                    return false;
                }

                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                AuthorizationRuleCollection fileAccessRules = fileSecurity.GetAccessRules(true, true, everyone.GetType());

                if (fileAccessRules == null)
                {
                    return false;
                }

                foreach (FileSystemAccessRule rule in fileAccessRules)
                {
                    if (everyone.Value != rule.IdentityReference.Value)
                    {
                        continue;
                    }

                    // Write is several bits, and the mask test needs all of them; for example, a
                    // rule granting only WriteData is passed over.
                    if ((FileSystemRights.Write & rule.FileSystemRights) == FileSystemRights.Write)
                    {
                        if (rule.AccessControlType == AccessControlType.Allow)
                        {
                            everyoneAllow = true;
                            break;
                        }
                        else if (rule.AccessControlType == AccessControlType.Deny)
                        {
                            everyoneDeny = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (everyoneAllow == true && everyoneDeny == false)
            {
                return true;
            }

            return false;
        }
    }
}
