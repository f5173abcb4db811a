/*
 * Keeps the background sync agent's records in one SQLite file: backup sessions, their
 * sub-sessions, one archive table per sub-session, notifications, and an Info table of key/value
 * settings. OpenDb must run first, because every other instance method uses the single connection
 * it opens and leaves in m_Connection. CloseDb commits any pending transaction and releases that
 * connection. Most operations catch their own exceptions and return null, -1, false or an empty
 * collection instead of throwing. The Info accessors read through GetInfo and write through
 * AddInfo, which acts as an insert-or-update, so callers don't need to know whether a key already
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telmetra.Data
{
    /// <summary>
    /// Contains database used to record all backup sessions/subsessions/archive
    /// Contains other non USER data required for background sync agent like DbVersion, LastBackupTime etc...
    /// </summary>
    public class SyncDb
    {
        /// <summary>
        /// Shared by every query method. OpenDb assigns it and CloseDb sets it back to null, so any
        /// call made before OpenDb or after CloseDb runs a command with no connection.
        /// </summary>
        private SQLiteConnection m_Connection;
        /// <summary>
        /// CloseDb commits this transaction, if one is set, before it closes the connection, so
        /// pending work is saved rather than lost when the connection goes away.
        /// </summary>
        private SQLiteTransaction m_Transaction;
        /// <summary>
        /// Built by OpenDb from the database file path. It is used both for the short-lived
        /// schema-creation connection and for the long-lived connection.
        /// </summary>
        private string m_ConnectionString;

        /// <summary>
        /// Fixed names of rows in the Info table. The stored string does not always match the
        /// property name: DbVersion maps to "Version" and License maps to "LicenseInfo". Changing a
        /// string here leaves rows already written under the old name unread.
        /// </summary>
        public static class Keys
        {
            /// <summary>
            /// DB Version Key
            /// </summary>
            public static string DbVersion
            {
                get
                {
                    // CreateDb and UpgradeDbV1_V2 write the literal 'Version' straight into their
                    // SQL, so this value has to match those literals for CheckAndUpdate to find
                    // the stored version.
                    return "Version";
                }
            }

            public static string DayStartTime
            {
                get
                {
                    return "DayStartTime";
                }
            }


            public static string NightStartTime
            {
                get
                {
                    return "NightStartTime";
                }
            }

            /// <summary>
            /// Server list
            /// </summary>
            public static string ServerList
            {
                get
                {
                    return "ServerList";
                }
            }

            /// <summary>
            /// Log Level
            /// </summary>
            public static string LogLevel
            {
                get
                {
                    return "LogLevel";
                }
            }

            /// <summary>
            /// License Info
            /// </summary>
            public static string License
            {
                get
                {
                    return "LicenseInfo";
                }
            }

            public static string ClientSettings
            {
                get
                {
                    return "ClientSettings";
                }
            }

            /// <summary>
            /// ClientVersion key
            /// </summary>
            public static string ClientVersion
            {
                get
                {
                    return "ClientVersion";
                }
            }

            public static string LastFailureNotifTime
            {
                get
                {
                    return "LastFailureNotifTime";
                }
            }

            public static string FailedBackupTries
            {
                get
                {
                    return "FailedBackupTries";
                }
            }

            public static string FirstBackupCompleted
            {
                get
                {
                    return "FirstBackupCompleted";
                }
            }

            public static string FirstBackupRunAnyTime
            {
                get
                {
                    return "FirstBackupRunAnyTime";
                }
            }

            public static string LastBackupSession
            {
                get
                {
                    return "LastBackupSession";
                }
            }

            public static string LastBackupSessionState
            {
                get
                {
                    return "LastBackupSessionState";
                }
            }
            public static string LastBackupSessionDb
            {
                get
                {
                    return "LastBackupSessionDb";
                }
            }
        }
        /// <summary>
        /// Open db
        /// If first time then create db file and schema
        /// update version
        /// </summary>
        public bool OpenDb()
        {
            // The file's folder must exist before SQLite can create or open the file inside it.
            if (!Directory.Exists(PathUtils.TelmetraDbPath))
            {
                Directory.CreateDirectory(PathUtils.TelmetraDbPath);
            }

            // Existence is checked before any connection is opened, because opening a SQLite
            // connection creates an empty file. Checking afterwards would always find a file and
            // skip schema creation.
            bool bCreateDb = !File.Exists(PathUtils.TelmetraSyncDbFile);

            // The path is quoted so that a path containing spaces or semicolons stays a single
            // value in the connection string. Version=3 selects the SQLite 3 file format.
            m_ConnectionString = string.Format("data source=\"{0}\";Version=3;", PathUtils.TelmetraSyncDbFile);

            try
            {
                if (bCreateDb)
                {
                    // This connection exists only to build the schema. The using block disposes
                    // it, and m_Connection is then replaced by the long-lived connection opened
                    // below.
                    using (m_Connection = new SQLiteConnection(m_ConnectionString))
                    {
                        try
                        {
                            m_Connection.Open();
                            // Schema errors are swallowed here, and OpenDb carries on to open the
                            // file anyway. Because the file now exists, a later OpenDb will not
                            // call CreateDb again.
                            CreateDb();
                            m_Connection.Close();
                        }
                        catch (Exception )
                        {
                        }
                    }
                }

                // Give write permisison for db file.
                bool bIsElevated = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                // The ACL change runs only when the process runs as an administrator. It adds an
                // Allow Modify rule for the Everyone (World) SID, so processes under other
                // accounts can also write the file.
                if (bIsElevated)
                {
                    FixDbPermissions();
                }

                // This connection stays open until CloseDb. Every query method in the class relies
                // on it.
                m_Connection = new SQLiteConnection(m_ConnectionString);
                m_Connection.Open();
                
                // The version check and any upgrade run on the freshly opened connection. An
                // exception thrown by the upgrade reaches the catch below, and OpenDb then returns
                // false.
                CheckAndUpdate();
                return true;
            }
            catch (Exception ex)
            {
                // Failures go only to the console. The caller learns of them only through the
                // false return value.
                Console.WriteLine("Exception " + ex.ToString());
            }
            // Reached only when an exception was caught. In that case m_Connection may be null or
            // left half-initialised.
            return false;
        }

        /// <summary>
        /// Check db version  and upgrade to latest if required.
        /// </summary>
        public void CheckAndUpdate()
        {
            // GetInfo returns null when the Version row is missing or the query fails.
            string ver = GetInfo(SyncDb.Keys.DbVersion);
            // Only two outcomes are acted on. "1.2.0" returns at once, and "1.0.0" runs
            // UpgradeDbV1_V2. Any other value, including null, leaves the schema untouched. For
            // example, a stored "1.1.0" triggers no upgrade at all.
            if (ver == "1.2.0")
            {
                return;
            }

            // Upgrade database!
            if (ver == "1.0.0")
                UpgradeDbV1_V2();
        }

        /// <summary>
        /// Close db
        /// </summary>
        public void CloseDb()
        {
            // Commit happens before the close, so work done inside a pending transaction is kept.
            // The field is cleared so that a second CloseDb call does nothing.
            if (m_Transaction != null)
            {
                m_Transaction.Commit();
                m_Transaction = null;
            }

            // Nulling the field makes repeated CloseDb calls harmless. It also means any later
            // query runs with no connection until OpenDb is called again.
            if (m_Connection != null)
            {
                m_Connection.Close();
                m_Connection = null;
            }
        }

        /// <summary>
        /// Add notification to database
        /// </summary>
        /// <param name="notif">notification item</param>
        public void AddNotification(Notification notif)
        {
            // Id is not supplied because the column is AUTOINCREMENT. SQLite assigns it, and it is
            // read back after the insert.
            string cmdText = "INSERT INTO Notifications (Time,Type,Title,Message,IsTray) VALUES(@time,@type,@title,@mes,@tray)";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                // The stored time is always the current local time when the row is written; any
                // Time value already on notif is ignored.
                cmd.Parameters.AddWithValue("@time", DateTime.Now);
                cmd.Parameters.AddWithValue("@type", notif.Type);
                cmd.Parameters.AddWithValue("@title", notif.Title);
                cmd.Parameters.AddWithValue("@mes", notif.Message);
                cmd.Parameters.AddWithValue("@tray", notif.IsTray);
                try
                {
                    cmd.ExecuteNonQuery();
                    // The new row id is written back into the caller's object, so it can later be
                    // passed to DeleteNotification. If the insert fails, Id keeps its previous
                    // value.
                    notif.Id = m_Connection.LastInsertRowId;
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Get license info from database
        /// </summary>
        public Telmetra.Data.WebApi.LicenseInfo GetLicense()
        {
            string info = GetInfo(SyncDb.Keys.License);
            // A stored "{}" means no license and gives null. Every other value, including null
            // from a missing key, is handed to LicenseInfo.FromJson.
            if (info == "{}")
                return null;

            Telmetra.Data.WebApi.LicenseInfo license = Telmetra.Data.WebApi.LicenseInfo.FromJson(info);
            return license;
        }

        /// <summary>
        /// Add both tray and ui notification
        /// </summary>
        /// <param name="notif"></param>
        public void AddBothNotifications(Notification notif)
        {
            // The same object is inserted twice, first as a tray row and then as a UI row. When
            // this returns, IsTray is false and Id holds the id of the second (UI) row.
            notif.IsTray = true;
            AddNotification(notif);
            notif.IsTray = false;
            AddNotification(notif);
        }

        /// <summary>
        /// Delete notification
        /// </summary>
        /// <param name="notifId"></param>
        public void DeleteNotification(Int64 notifId)
        {
            // Deleting an id that does not exist affects no rows and raises no error.
            string cmdText = "DELETE FROM Notifications WHERE Id=@id";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@id", notifId);
                try
                {
                    cmd.ExecuteNonQuery();                    
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Delete all notifications
        /// </summary>
        /// <param name="bIsTray">if true tray notif else ui notif</param>
        public void DeleteAllNotifications(bool bIsTray)
        {
            string cmdText = "DELETE FROM Notifications WHERE IsTray=@tray";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@tray", bIsTray);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Delete tray notifications that are older than one day.
        /// </summary>
        public void DeleteOldTrayNotifications()
        {
            // Only tray rows are pruned; UI notifications are never removed here.
            string cmdText = "DELETE FROM Notifications WHERE IsTray=@tray AND Time<@time";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                try
                {
                    cmd.Parameters.AddWithValue("@tray", true);
                    // The cutoff is exactly 24 hours before now. For example, called at 10:00, it
                    // deletes tray rows written before 10:00 the previous day.
                    cmd.Parameters.AddWithValue("@time", DateTime.Now.AddDays(-1));
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Get notifications
        /// </summary>
        /// <param name="bIsTray">if true get tray notif else ui notif</param>
        /// <returns></returns>
        public ObservableCollection<Notification> GetNotifications(bool bIsTray)
        {
            var notifications = new ObservableCollection<Notification>();
            // Tray notifications come oldest first and UI notifications newest first. The same
            // table serves both, told apart only by the IsTray flag.
            var cmdText = bIsTray ? "SELECT * FROM Notifications WHERE IsTray=@tray ORDER BY Time ASC" : "SELECT * FROM Notifications WHERE IsTray=@tray ORDER BY Time DESC";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@tray", bIsTray);
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Notification notif = new Notification();
                            notif.Id = (Int64)(reader["Id"]);
                            // IsTray is stored in an INTEGER column, so it is converted rather
                            // than cast to bool.
                            notif.IsTray = Convert.ToBoolean(reader["IsTray"]);
                            notif.Message = (string)(reader["Message"]);
                            notif.Time = reader.GetDateTime(reader.GetOrdinal("Time"));
                            notif.Title = (string)reader["Title"];
                            // Enum.Parse accepts either a member name or a numeric string. The row
                            // maps correctly whichever form the Type column holds.
                            notif.Type = (NotificationType)Enum.Parse(typeof(NotificationType), reader["Type"].ToString());

                            notifications.Add(notif);
                        }
                        reader.Close();
                    }
                }
                catch (Exception )
                {
                }
            }
            // A row that fails to convert ends the loop through the catch. Rows read before it are
            // still returned, and an empty collection means either no rows or an early failure.
            return notifications;
        }

        /// <summary>
        /// GET Tray Notification
        /// </summary>
        /// <returns>collection of notifications</returns>
        public ObservableCollection<Notification> GetTrayNotifications()
        {
            return GetNotifications(true /*tray notif*/);
        }

        /// <summary>
        /// Get UI Notification
        /// </summary>
        /// <returns>collection of notifications</returns>
        public ObservableCollection<Notification> GetUINotifications()
        {
            return GetNotifications(false/*ui notif*/);
        }
       
        /// <summary>
        /// Add info key value to database
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="val">value</param>
        public void AddInfo(string key, string val)
        {
            // Insert is tried first. Key is the table's primary key, so a second write for the
            // same key fails with a UNIQUE error, and that error is what routes the call to
            // UpdateInfo. The pair of methods therefore behaves as an upsert.
            string cmdText = "INSERT INTO Info (Key, Value) VALUES(@key, @val)";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@val", val);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    // The duplicate case is recognised by the SQLite error text. Any other
                    // SQLiteException, and every other exception type, is dropped, so the value is
                    // silently not stored.
                    if (ex.Message.Contains("UNIQUE constraint failed: Info.Key"))
                    {
                        // No loop can form. UpdateInfo calls back into AddInfo only when its
                        // UPDATE touches zero rows, and here the key is known to exist, so that
                        // UPDATE touches one row.
                        UpdateInfo(key, val);
                    }
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Update info key value in database
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val">value</param>
        public void UpdateInfo(string key, string val)
        {
            // For an existing key the UPDATE changes one row and the method stops. For a new key
            // it changes zero rows and AddInfo inserts it. For example, UpdateInfo("LogLevel",
            // "Debug") on a fresh database inserts the row.
            string cmdText = "UPDATE Info SET Value=@val WHERE Key=@key";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@val", val);
                try
                {
                    // A key that is not there yet is added.
                    if (cmd.ExecuteNonQuery() == 0)
                        AddInfo(key, val);
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Get info value object from database
        /// </summary>
        /// <param name="key">key to retrieve value of</param>
        /// <returns>value as string or null on error</returns>
        public string GetInfo(string key)
        {
            string cmdText = "SELECT Value FROM Info WHERE Key=@key";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@key", key);
                try
                {                    
                    // ExecuteScalar yields null when no row matches the key.
                    object val = cmd.ExecuteScalar();
                    // DBNull would appear only for a NULL Value, which the NOT NULL schema rules
                    // out. An empty stored string is returned as "", not null, so callers that use
                    // string.IsNullOrEmpty treat "" as unset.
                    if (val == null || val == DBNull.Value)
                        return null;
                    return val.ToString();
                }
                catch (Exception )
                {
                }
            }
            return null;
        }

        public Dictionary<string, string> GetInfo()
        {
            // Keys are unique in the table, so the indexer assignment below never overwrites a
            // value that was read earlier.
            Dictionary<string, string> info = new Dictionary<string, string>();
            string cmdText = "SELECT * FROM Info";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = (string)reader["Key"];
                            string val = (string)reader["Value"];
                            // A row whose Value cannot be cast to string throws into the catch.
                            // The dictionary then holds only the rows read before it.
                            info[key] = val;
                        }
                        reader.Close();
                    }
                }
                catch (Exception )
                {
                }
            }
            // An empty dictionary can mean either an empty table or a failure on the first row.
            return info;
        }

        /// <summary>
        /// Get sub session by id
        /// </summary>
        /// <param name="subTicket">sub session id</param>
        /// <returns>sub session object if found null otherwise</returns>
        public BackupSubSession GetSubSessionById(string subTicket)
        {
            string cmdText = "SELECT * FROM SubSessions WHERE Id=@id";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@id", subTicket);
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Id is the primary key, so at most one row matches and only the first is
                        // read.
                        if (reader.Read())
                        {
                            BackupSubSession ss = MakeSubSession(reader);
                            return ss;
                        }
                    }
                }
                catch (Exception )
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Get session by id
        /// </summary>
        /// <param name="sesId">session id</param>
        /// <returns>session object if found null otherwise</returns>
        public BackupSession GetSessionById(string sesId)
        {
            string cmdText = "SELECT * FROM Sessions WHERE Id=@id";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@id", sesId);
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            BackupSession ses = MakeSession(reader);
                            return ses;
                        }
                    }
                }
                catch (Exception )
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Get all sessions with given status
        /// </summary>
        /// <param name="status">Status</param>
        /// <returns></returns>
        public List<BackupSession> GetSessions(SessionStatus status)
        {
            List<BackupSession> sessions = new List<BackupSession>();
            string cmdText = "SELECT * FROM Sessions WHERE Status=@status";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@status", status);
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            BackupSession session = MakeSession(reader);
                            sessions.Add(session);
                        }
                    }
                }
                catch (Exception )
                {
                }
            }
            return sessions;
        }

        /// <summary>
        /// Get all sub sessions with  given sessionid and status
        /// </summary>
        /// <param name="session">Session id</param>
        /// <param name="status">Status</param>
        /// <returns></returns>
        public List<BackupSubSession> GetSubSessions(string session, SessionStatus status)
        {
            List<BackupSubSession> sessions = new List<BackupSubSession>();
            string cmdText;

            // SessionStatus.All is a filter sentinel, not a stored status. It drops the Status
            // condition, so for example (ses, All) returns every sub-session of that session.
            if (status == SessionStatus.All)
                cmdText = "SELECT * FROM SubSessions WHERE Session=@ses";
            else
                cmdText = "SELECT * FROM SubSessions WHERE Session=@ses AND Status=@status";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@ses", session);
                // The @status parameter is bound only when the query text contains it.
                if(status != SessionStatus.All)
                    cmd.Parameters.AddWithValue("@status", status);
                
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            BackupSubSession subSession = MakeSubSession(reader);
                            sessions.Add(subSession);
                        }
                    }
                }
                catch (Exception )
                {
                }
            }
            return sessions;
        }

        /// <summary>
        /// Count archives for given subsession with given archive status
        /// </summary>
        /// <param name="subSession">sub session id</param>
        /// <param name="status">status</param>
        /// <returns>count</returns>
        public Int64 CountSubSessionArchives(string subSession, ArchStatus status)
        {
            // sub session with - is not valid sql identifier, so we have dropped them
            string subSes = subSession.Replace("-", "").Replace("\"", "\"\"");
            // The table name is derived the same way StartSubSession created it: hyphens removed,
            // double quotes doubled, and the whole name quoted. For example, id "ab-cd" maps to
            // table "Arch_abcd".
            string cmdText = String.Format("SELECT Count(Id) AS ArchCount FROM \"Arch_{0}\" WHERE Status=@status", subSes);
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@status", status);
                                
                try
                {
                    // COUNT always yields one row, so null is not expected. Zero means the table
                    // exists but no archive has this status.
                    object o = cmd.ExecuteScalar();
                    if (o != null)
                        return Convert.ToInt32(o);
                }
                catch (Exception )
                {
                }
            }
            // -1 is returned only when the query throws, for example when no archive table exists
            // for this sub-session. This keeps a failure distinct from a count of zero.
            return -1;
        }

        /// <summary>
        /// Archives of given subsession with given archive status
        /// </summary>
        /// <param name="subSession">sub session id</param>
        /// <param name="status">status</param>
        /// <returns>archive name by sequence no</returns>
        public Dictionary<Int64, string> GetSubSessionArchives(string subSession, ArchStatus status)
        {
            Dictionary<Int64, string> archives = new Dictionary<Int64, string>();
            string subSes = subSession.Replace("-", "").Replace("\"", "\"\"");
            // Table name derivation matches StartSubSession and CountSubSessionArchives. If these
            // ever differ, reads miss the table and fall into the catch, returning an empty
            // result.
            string cmdText = String.Format("SELECT Id, Name FROM \"Arch_{0}\" WHERE Status=@status", subSes);
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                cmd.Parameters.AddWithValue("@status", status);
                try
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Id is the archive sequence number passed to AddArchive, and it is
                            // unique within a table, so the dictionary gets one entry per matching
                            // archive.
                            archives[(Int64)reader["Id"]] = (string)reader["Name"];
                        }
                    }
                }
                catch (Exception )
                {
                }
            }
            return archives;
        }

        /// <summary>
        /// last backup session saved in db.
        /// </summary>
        public BackupSession LastBackupSession()
        {
            // CancelSession and EndSession store "" under this key, so an ended or cancelled
            // session yields null here rather than a lookup.
            string ses = GetInfo(SyncDb.Keys.LastBackupSession);
            // Covers both a missing key (null) and a cleared one ("").
            if (string.IsNullOrEmpty(ses))
            {
                return null;
            }
            return GetSessionById(ses);
        }

        /// <summary>
        /// Last backup session db file
        /// </summary>
        public string LastBackupSessionDbFile
        {
            get
            {
                // Returns null when the key has never been stored.
                return GetInfo(SyncDb.Keys.LastBackupSessionDb);
            }
            set
            {
                // Goes through AddInfo, so the first assignment inserts the row and later
                // assignments update it.
                AddInfo(SyncDb.Keys.LastBackupSessionDb, value);
            }
        }

        /// <summary>
        /// Create backup session object from db reader
        /// </summary>
        /// <param name="reader"></param>
        /// <returns>BackupSession</returns>
        private BackupSession MakeSession(SQLiteDataReader reader)
        {
            BackupSession session = new BackupSession();
            session.Id = (string)(reader["Id"]);
            session.Code = reader["Code"].ToString();
            session.StartTime = (Int64)(reader["StartTime"]);
            session.StartSeq = (Int64)(reader["StartSeq"]);

            try
            {
                // An unrecognised Status text maps to Unknown instead of failing the whole read.
                session.Status = (SessionStatus)Enum.Parse(typeof(SessionStatus), reader["Status"].ToString());
            }
            catch (Exception )
            {
                session.Status = SessionStatus.Unknown;
            }
            // Nullable end columns map to -1. A session that has not ended therefore has EndTime
            // and EndSeq of -1. NumArch, ActiveTime and InActiveTime are not read into the object.
            session.EndTime = (reader.IsDBNull(reader.GetOrdinal("EndTime"))) ? -1 : (Int64)(reader["EndTime"]);
            session.EndSeq = (reader.IsDBNull(reader.GetOrdinal("EndSeq"))) ? -1 : (Int64)(reader["EndSeq"]);

            return session;
        }

        /// <summary>
        /// make sub session object from db reader
        /// </summary>
        /// <param name="reader"></param>
        /// <returns>BackupSubSession</returns>
        private BackupSubSession MakeSubSession(SQLiteDataReader reader)
        {
            BackupSubSession ss = new BackupSubSession();
            ss.Id = (string)(reader["Id"]);
            ss.Session = (string)(reader["Session"]);
            // StartSeq is NOT NULL, so the direct cast holds. The counter columns read below
            // default to 0, which keeps their casts from meeting NULL.
            ss.StartSeq = (Int64)(reader["StartSeq"]);
            // EndSeq stays NULL until EndSubSession sets it, and maps to -1 until then.
            ss.EndSeq = (reader.IsDBNull(reader.GetOrdinal("EndSeq"))) ? -1 : (Int64)(reader["EndSeq"]);
            try
            {
                ss.Status = (SessionStatus)Enum.Parse(typeof(SessionStatus), reader["Status"].ToString());
            }
            catch (Exception )
            {
                ss.Status = SessionStatus.Unknown;
            }
            ss.NumArch = (Int64)(reader["NumArch"]);
            ss.ArchSize = (Int64)(reader["ArchSize"]);
            ss.ArchSent = (Int64)(reader["ArchSent"]);
            ss.ArchReceived = (Int64)(reader["ArchReceived"]);
            ss.ArchSynced = (Int64)(reader["ArchSynced"]);
            return ss;
        }


        /// <summary>
        /// Start a new Session
        /// </summary>
        /// <param name="ticket"></param>
        /// <param name="startTime"></param>
        public BackupSession StartSession(string ticket, Int64 startTime, Int64 startSeq, string code)
        {
            // EndTime, EndSeq and NumArch are left NULL at creation; SetSessionState later fills
            // EndSeq and NumArch.
            string cmdText = "INSERT INTO Sessions (Id, StartTime, StartSeq, Code, Status) VALUES(@id, @startTime, @seq, @code, @status)";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@id", ticket);
                cmd.Parameters.AddWithValue("@startTime", startTime);
                cmd.Parameters.AddWithValue("@seq", startSeq);
                cmd.Parameters.AddWithValue("@code", code);
                // Every new session starts as InProgress.
                cmd.Parameters.AddWithValue("@status", SessionStatus.InProgress);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                    // Covers a duplicate ticket, since Id is the primary key. Returning here
                    // leaves the LastBackupSession key as it was.
                    return null;
                }
            }

            // Marks this ticket as the current session. EndSession and CancelSession clear the
            // mark again.
            AddInfo(SyncDb.Keys.LastBackupSession, ticket);
            // Reading the row back returns the object as stored, with EndTime and EndSeq set to
            // -1, rather than one built from the arguments.
            return GetSessionById(ticket);
        }

        /// <summary>
        /// Cancel the session
        /// </summary>
        /// <param name="ticket"></param>
        public void CancelSession(string ticket)
        {
            // Removes the session row only. The sub-session rows and the per-sub-session archive
            // tables are not touched here.
            string cmdText = "DELETE FROM Sessions WHERE Id=@id";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@id", ticket);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }

            // Runs whether or not the delete succeeded, so LastBackupSession() returns null
            // afterwards.
            AddInfo(SyncDb.Keys.LastBackupSession, "");
        }

        /// <summary>
        /// Set session state
        /// </summary>
        /// <param name="ticket">session id</param>
        /// <param name="endSeq">end seq</param>
        /// <param name="numArch">num archives</param>
        /// <param name="status">session status</param>
        public void SetSessionState(string ticket, Int64 endSeq, Int64 numArch, SessionStatus status)
        {
            // EndTime is not written by this update and stays as it was.
            string cmdText = "UPDATE Sessions SET EndSeq=@seq, NumArch=@num, Status=@status WHERE Id=@id";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@seq", endSeq);
                cmd.Parameters.AddWithValue("@num", numArch);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@id", ticket);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// End the session, called after the last sub-session is done backup or sync
        /// </summary>
        /// <param name="ticket">session id</param>
        /// <param name="endSeq"></param>
        /// <param name="numArch"></param>
        public void EndSession(string ticket, Int64 endSeq, Int64 numArch)
        {
            // Marks the session Completed with its final sequence and archive count.
            SetSessionState(ticket, endSeq, numArch, SessionStatus.Completed);
            // Clears the current-session marker, so LastBackupSession() returns null until the
            // next StartSession.
            AddInfo(SyncDb.Keys.LastBackupSession, "");
        }

        /// <summary>
        /// Set session status
        /// </summary>
        /// <param name="ticket">session id</param>
        /// <param name="status">status to set</param>
        public void UpdateSessionStatus(string ticket, SessionStatus status)
        {
            string cmdText = "UPDATE Sessions SET Status=@status WHERE Id=@id";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@id", ticket);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Start a new sub-session
        /// </summary>
        /// <param name="ticket">main session id</param>
        /// <param name="subTicket">sub session id</param>
        /// <param name="startSeq"></param>
        /// <returns></returns>
        public bool StartSubSession(string ticket, string subTicket, Int64 startSeq)
        {
            // The sub-session row must be inserted before its archive table is created. If this
            // insert fails, for example on a duplicate subTicket, no table is created.
            string cmdText = "INSERT INTO SubSessions (Id, Session, StartSeq, Status) VALUES(@id,@ses,@seq,@status)";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@id", subTicket);
                cmd.Parameters.AddWithValue("@ses", ticket);
                cmd.Parameters.AddWithValue("@seq", startSeq);
                cmd.Parameters.AddWithValue("@status", SessionStatus.InProgress);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                    // false here means that nothing was written.
                    return false;
                }
            }

            // Create archive table for subsession
            string id = subTicket.Replace("-", "").Replace("\"", "\"\"");
            // The name is derived from the sub-session id with hyphens removed, double quotes
            // doubled and the whole name quoted. For example, a 36-character id with four hyphens
            // becomes "Arch_" followed by 32 characters. Every archive method must derive the same
            // name to reach this table.
            string arch = String.Format("CREATE TABLE \"Arch_{0}\" (Id INTEGER PRIMARY KEY NOT NULL,Name TEXT NOT NULL, Size INTEGER NOT NULL, Status TEXT NOT NULL)", id);

            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = arch;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                    // false here means the SubSessions row was inserted but its archive table was
                    // not created; that row stays in place.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// End the sub-session.
        /// </summary>
        /// <param name="subTicket">sub session</param>
        /// <param name="endSeq"></param>
        public void EndSubSession(string subTicket, Int64 endSeq)
        {
            // Sets both the final sequence and the Completed status in one statement.
            string cmdText = "UPDATE SubSessions SET EndSeq=@seq, Status=@status WHERE Id=@id";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@seq", endSeq);
                cmd.Parameters.AddWithValue("@status", SessionStatus.Completed);
                cmd.Parameters.AddWithValue("@id", subTicket);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Set Sub Session Status
        /// </summary>
        /// <param name="subTicket">sub ticket</param>
        /// <param name="status">set status</param>
        public void SetSubSessionStatus(string subTicket, SessionStatus status)
        {
            string cmdText = "UPDATE SubSessions SET Status=@status WHERE Id=@id";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@id", subTicket);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }


        /// <summary>
        /// Set archive status
        /// </summary>
        /// <param name="subTicket">subticket</param>
        /// <param name="seq">sequence no of archive</param>
        /// <param name="status">status</param>
        public void SetArchiveStatus(string subTicket, Int64 seq, ArchStatus status)
        {
            // Uses the same table-name derivation as StartSubSession. seq is the archive's Id, as
            // given to AddArchive.
            string subSesTbl = subTicket.Replace("-", "").Replace("\"", "\"\"");
            string cmdText = String.Format("UPDATE \"Arch_{0}\" SET Status=@status WHERE Id=@id", subSesTbl);
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@id", seq);
                cmd.Parameters.AddWithValue("@status", status);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// flag Archive as uploaded succesfully. update subsession
        /// </summary>
        /// <param name="subTicket"></param>
        /// <param name="seq"></param>
        public void FlagArchiveUploaded(string subTicket, Int64 seq)
        {
            // Two separate statements run without a transaction: the archive status change, then
            // the counter increment. If the second fails, the archive is still marked Uploaded.
            SetArchiveStatus(subTicket, seq, ArchStatus.Uploaded);
            // The counter is incremented in SQL, so no read-modify-write is needed. Each call adds
            // one, including a repeated call for the same seq.
            string cmdText = "UPDATE SubSessions SET ArchSent=ArchSent+1 WHERE Id=@id";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                cmd.Parameters.AddWithValue("@id", subTicket);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }

        }

        /// <summary>
        /// Add Archive information
        /// </summary>
        /// <param name="subTicket"></param>
        /// <param name="seq"></param>
        /// <param name="size"></param>
        public void AddArchive(string subTicket, Int64 seq, string name, int size)
        {
            // Uses the same table-name derivation as StartSubSession; the archive table must
            // already exist or the insert fails silently.
            string subSesTbl = subTicket.Replace("-", "").Replace("\"", "\"\"");
            string cmdText = String.Format("INSERT INTO \"Arch_{0}\" {1} {2}", subSesTbl, "(Id,Name, Size,Status)", "VALUES(@id, @name, @size, @status)");
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = cmdText;
                // The sequence number becomes the primary key, so adding the same seq twice fails
                // and the second call is ignored. The SubSessions counters are not changed here.
                cmd.Parameters.AddWithValue("@id", seq);
                cmd.Parameters.AddWithValue("@status", ArchStatus.Created);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@size", size);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Drop archive tables, drop subsessions, drop sessions and recreate them.
        /// </summary>
        private void UpgradeDbV1_V2()
        {
            // List of all sub sessions
            List<string> ssIds = new List<string>();
            // All ids are read, and the reader is closed, before any table is dropped. Without
            // this, the DROP statements would run while the reader still held a query open on the
            // same connection.
            string cmdText = "SELECT Id FROM SubSessions";
            using (var cmd = new SQLiteCommand(cmdText, m_Connection))
            {
                using (var reader = cmd.ExecuteReader())
                {                    
                    while (reader.Read())
                    {
                        string id = (string)(reader["Id"]);
                        ssIds.Add(id);
                    }
                }
            }

            // Drop archive tables
            using (var transaction = m_Connection.BeginTransaction())
            {
                // The archive tables are dropped first, then SubSessions, then Sessions, all in
                // one transaction, so either every drop commits or none does. None of these
                // statements catch errors, so a failure reaches OpenDb's catch.
                using (var cmd = new SQLiteCommand(m_Connection))
                {
                    foreach (var ss in ssIds)
                    {
                        string id = ss.Replace("-", "").Replace("\"", "\"\"");
                        cmd.CommandText = String.Format("DROP TABLE \"Arch_{0}\"", id);                            
                        cmd.ExecuteNonQuery();
                    }

                    // Drop Sessions and Sub Sessions
                    cmd.CommandText = "DROP TABLE SubSessions";
                    // SubSessions is dropped before Sessions because it holds the foreign key to
                    // Sessions.
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE Sessions";
                    cmd.ExecuteNonQuery();
                }
                // All earlier session, sub-session and archive history is discarded. The
                // Notifications and Info tables are kept.
                transaction.Commit();
            }

            // Re create tables w new schema
            string strSql1 = "CREATE TABLE Sessions (Id TEXT(36) PRIMARY KEY NOT NULL, StartTime INTEGER NOT NULL, StartSeq INTEGER NOT NULL, EndTime INTEGER NULL, EndSeq INTEGER NULL, Code TEXT NOT NULL, Status TEXT NOT NULL, ActiveTime INTEGER DEFAULT 0, InActiveTime INTEGER DEFAULT 0, NumArch INTEGER NULL)";
            // The new schema matches CreateDb exactly, so an upgraded database and a new one have
            // the same layout.
            string strSql2 = "CREATE TABLE SubSessions (Id TEXT(36) PRIMARY KEY NOT NULL, Session TEXT(36) NOT NULL, StartSeq INTEGER NOT NULL, EndSeq INTEGER NULL, Status TEXT NOT NULL, NumArch INTEGER DEFAULT 0, ArchSize INTEGER DEFAULT 0, ArchSent INTEGER DEFAULT 0, ArchReceived INTEGER DEFAULT 0, ArchSynced INTEGER DEFAULT 0, CONSTRAINT \"fk_sub_ses\" FOREIGN KEY (Session) REFERENCES Sessions (Id) ON DELETE RESTRICT ON UPDATE RESTRICT)";
            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = strSql1;
                cmd.ExecuteNonQuery();
                cmd.CommandText = strSql2;
                cmd.ExecuteNonQuery();

                // VACUUM runs after the transaction is committed, because SQLite does not allow
                // VACUUM inside an open transaction. It reclaims the space freed by the dropped
                // tables.
                cmd.CommandText = "vacuum;";
                cmd.ExecuteNonQuery();

                // The version is written last, after every step above has succeeded.
                // CheckAndUpdate then returns early on the next open.
                cmd.CommandText = "UPDATE Info SET Value='1.2.0' WHERE Key='Version'";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Create Db schema
        /// </summary>
        private void CreateDb()
        {

            // These statements use the same definitions as UpgradeDbV1_V2, so fresh and upgraded
            // databases end up with identical Sessions and SubSessions tables.
            string strSql1 = "CREATE TABLE Sessions (Id TEXT(36) PRIMARY KEY NOT NULL, StartTime INTEGER NOT NULL, StartSeq INTEGER NOT NULL, EndTime INTEGER NULL, EndSeq INTEGER NULL, Code TEXT NOT NULL, Status TEXT NOT NULL, ActiveTime INTEGER DEFAULT 0, InActiveTime INTEGER DEFAULT 0, NumArch INTEGER NULL)";
            string strSql2 = "CREATE TABLE SubSessions (Id TEXT(36) PRIMARY KEY NOT NULL, Session TEXT(36) NOT NULL, StartSeq INTEGER NOT NULL, EndSeq INTEGER NULL, Status TEXT NOT NULL, NumArch INTEGER DEFAULT 0, ArchSize INTEGER DEFAULT 0, ArchSent INTEGER DEFAULT 0, ArchReceived INTEGER DEFAULT 0, ArchSynced INTEGER DEFAULT 0, CONSTRAINT \"fk_sub_ses\" FOREIGN KEY (Session) REFERENCES Sessions (Id) ON DELETE RESTRICT ON UPDATE RESTRICT)";
            string strSql3 = "CREATE TABLE Notifications (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, Time INTEGER NOT NULL, Type TEXT NOT NULL, Title TEXT NOT NULL, Message TEXT NOT NULL, IsTray INTEGER NOT NULL)";
            // Key is the primary key. AddInfo's fall-back to UpdateInfo depends on this UNIQUE
            // constraint.
            string strSql4 = "CREATE TABLE Info (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL)";

            using (var cmd = new SQLiteCommand(m_Connection))
            {
                cmd.CommandText = strSql1;
                cmd.ExecuteNonQuery();
                cmd.CommandText = strSql2;
                cmd.ExecuteNonQuery();
                cmd.CommandText = strSql3;
                cmd.ExecuteNonQuery();
                cmd.CommandText = strSql4;
                cmd.ExecuteNonQuery();


                // A new file is created at the current version. CheckAndUpdate therefore returns
                // early and never runs the upgrade on it.
                cmd.CommandText = "INSERT INTO Info (Key, Value) VALUES('Version','1.2.0')";
                cmd.ExecuteNonQuery();

                // Seeds a row under a key that is not among the Keys names, with an empty value.
                cmd.CommandText = "INSERT INTO Info (Key, Value) VALUES('LastBackupServer','')";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fix permissions on db file
        /// </summary>
        private static void FixDbPermissions()
        {
            // The method is static and works on the file path directly, not through the open
            // connection.
            string fileName = PathUtils.TelmetraSyncDbFile;
            if (!File.Exists(fileName))
            {
                return;
            }
            // The ACL is left alone when an Everyone Write-allow rule already exists, so repeated
            // opens do not add duplicate rules.
            if (HasWritePermissionOnSyncDb())
            {
                return;
            }
            try
            {
                FileSecurity fileSecurity = File.GetAccessControl(fileName);
                // WorldSid is the Everyone group. Passing null as the domain is valid for
                // well-known SIDs that need none.
                SecurityIdentifier identifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                FileSystemAccessRule rule = new FileSystemAccessRule(identifier, FileSystemRights.Modify, AccessControlType.Allow);
                fileSecurity.AddAccessRule(rule);
                // Any failure, including SEHException, is ignored. The ACL then stays as it was
                // and OpenDb continues normally.
                File.SetAccessControl(fileName, fileSecurity);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                // ignore exception
            }
            catch (Exception)
            {
                // ignore exception
            }

        }

        /// <summary>
        /// Check if file has write permission
        /// This includes entry for deny write which sets this to false
        /// </summary>
        /// <returns>true if file writebale</returns>
        private static bool HasWritePermissionOnSyncDb()
        {
            // Both flags start false, so an error or the lack of any matching rule gives false.
            bool allowed = false;
            bool denied = false;

            try
            {
                // Any exception, such as a missing file or denied ACL read, drops to the catch and
                // the method returns false.
                FileSecurity accessControlList = File.GetAccessControl(PathUtils.TelmetraSyncDbFile);
                if (accessControlList == null)
                    return false;

                SecurityIdentifier worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // The rules include both explicit and inherited entries, with identities expressed
                // as SecurityIdentifier values so their SID strings can be compared with the World
                // SID.
                var accessRules = accessControlList.GetAccessRules(true, true, worldSid.GetType());
                if (accessRules == null)
                    return false;

                foreach (FileSystemAccessRule rule in accessRules)
                {
                    // Check Write(278), directory specific(FullControl) rights
                    if (worldSid.Value != rule.IdentityReference.Value) continue;
                    // A rule counts only if it contains every Write bit. Modify and FullControl
                    // include all of them, so a World Modify Allow rule gives true, while a World
                    // ReadAndExecute rule is skipped and the loop moves on.
                    if (((int)FileSystemRights.Write & (int)rule.FileSystemRights) == (int)FileSystemRights.Write)
                    {
                        if (rule.AccessControlType == AccessControlType.Allow)
                        {
                            allowed = true;
                            break;
                        }
                        else if (rule.AccessControlType == AccessControlType.Deny)
                        {
                            denied = true;
                            break;
                        }
                        // Only the first World rule that carries full Write decides the answer.
                        // Later rules are never examined.
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Returns true only when the deciding rule was an Allow.
            if (allowed && !denied)
                return true;
            return false;
        }

        /// <summary>
        /// Set logging level
        /// </summary>
        /// <param name="logLevel">level to set</param>
        public void SetLogLevel(LogLevel logLevel)
        {
            string level = logLevel.ToString();
            // UpdateInfo inserts the row if it is missing, so this works on a database that has no
            // LogLevel entry yet.
            UpdateInfo(SyncDb.Keys.LogLevel, level);
        }

        /// <summary>
        /// Get Logging level
        /// </summary>
        /// <returns>logging level, default error</returns>
        public LogLevel GetLogLevel()
        {
            // Returns null when the key is absent or the query fails.
            string level = GetInfo(SyncDb.Keys.LogLevel);
            if(string.IsNullOrEmpty(level))
            {
                // A missing or empty level is stored as Error, so later reads find a value.
                AddInfo(SyncDb.Keys.LogLevel, LogLevel.Error.ToString());
                return LogLevel.Error;
            }

            try
            {
                // The value is the enum name written by SetLogLevel; Enum.Parse also accepts a
                // numeric string.
                LogLevel llevel = (LogLevel)Enum.Parse(typeof(LogLevel), level);
                return llevel;
            }
            catch (Exception )
            {
            }
            // A stored value that fails to parse gives Error but is not rewritten, so the bad
            // value stays in the table.
            return LogLevel.Error;
        }

        /// <summary>
        /// read client settings
        /// </summary>
        /// <returns></returns>
        public ClientSettings GetSettings()
        {
            // null means no settings were ever saved, or the read failed.
            string ser = GetInfo(SyncDb.Keys.ClientSettings);
            if (ser == null)
                return null;
            return ClientSettings.Deserialize(ser);
        }

        /// <summary>
        /// Write client settings
        /// </summary>
        /// <param name="s">settings object</param>
        public void SaveSettings(ClientSettings s)
        {
            // The serialized text is upserted through AddInfo, so saving replaces any earlier
            // settings.
            string ser = s.Serialize();
            AddInfo(SyncDb.Keys.ClientSettings, ser);            
        }

        /// <summary>
        /// Last failure notif time
        /// </summary>
        public Int64 LastFailureNotifTime 
        {
            get
            {
                // GetInfo returns null both when nothing is stored and when the query fails.
                string ser = GetInfo(SyncDb.Keys.LastFailureNotifTime);
                if (ser == null)
                    return -1;
                // -1 marks "never stored". A stored value that is not numeric throws from
                // Convert.ToInt64, and the exception reaches the caller.
                return Convert.ToInt64(ser);
            }
            set
            {
                // Stored as decimal text, which the getter reads back with Convert.ToInt64.
                AddInfo(SyncDb.Keys.LastFailureNotifTime, value.ToString());
            }
        }

        /// <summary>
        /// First backup completed
        /// </summary>
        public bool FirstBackupCompleted
        {
            get
            {
                // Absent means false.
                string compStr = GetInfo(SyncDb.Keys.FirstBackupCompleted);
                if (compStr == null)
                    return false;
                // The setter stores bool.ToString ("True"/"False"), which Convert.ToBoolean parses
                // regardless of case.
                return Convert.ToBoolean(compStr);
            }
            set
            {
                AddInfo(SyncDb.Keys.FirstBackupCompleted, value.ToString());
            }
        }

        /// <summary>
        /// First backup run any time
        /// </summary>
        public bool FirstBackupRunAnyTime
        {
            get
            {
                string compStr = GetInfo(SyncDb.Keys.FirstBackupRunAnyTime);
                if (compStr == null)
                    return false;
                return Convert.ToBoolean(compStr);
            }
            set
            {
                AddInfo(SyncDb.Keys.FirstBackupRunAnyTime, value.ToString());
            }
        }

        /// <summary>
        /// Failed backup tries
        /// </summary>
        public int FailedBackupTries
        {
            get
            {
                // Absent means zero tries; a non-numeric value makes Convert.ToInt32 throw to the
                // caller.
                string retryStr = GetInfo(SyncDb.Keys.FailedBackupTries);
                if (retryStr == null)
                    return 0;
                return Convert.ToInt32(retryStr);
            }
            set
            {
                AddInfo(SyncDb.Keys.FailedBackupTries, value.ToString());
            }
        }

        /// <summary>
        /// Store failed backup tries
        /// </summary>
        public void IncFailedBackupTries()
        {
            try
            {
                // The increment is a read followed by a write; it is not atomic. For example, a
                // stored "2" becomes "3". If the stored value cannot be parsed, the exception is
                // caught and the count stays unchanged.
                int failedTries = FailedBackupTries + 1;
                AddInfo(SyncDb.Keys.FailedBackupTries, failedTries.ToString());
            }
            catch (Exception )
            {
            }
        }
    }
}
