/*
 * Reads and writes the application's persistent state as values under two HKEY_LOCAL_MACHINE keys.
 * Identity, session, sync-time, licence and backup-history values sit directly under the
 * application key, while backup, schedule, logging and recipient options sit under its Settings
 * subkey. Each property calls Registry.GetValue or Registry.SetValue on every access, so nothing
 * is cached and a write is seen by the very next read. Getters return a fixed fallback (false,
 * true, -1, 0, an empty string or collection) when the value or key is missing. Collection getters
 * hand out copies that must be assigned back to be saved.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace Telmetra.Data
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "<Pending>")]
    public static class Settings
    {
        /// <summary>
        /// Subkey holding the option values. Registry.GetValue returns the supplied default when
        /// only the value is missing, but null when this key itself does not exist, so every getter
        /// on it also checks for null.
        /// </summary>
        private const string RegSettingsRoot = @"HKEY_LOCAL_MACHINE\Software\Telmetra\telmetra\Settings";
        /// <summary>
        /// Parent key for identity, session, sync-time, licence and backup-history values.
        /// ClearSettingsTime opens the same path through Registry.LocalMachine, so the two must be
        /// changed together.
        /// </summary>
        private const string RegKeyRoot = @"HKEY_LOCAL_MACHINE\Software\Telmetra\telmetra";
        /// <summary>
        /// Returns the string form of a value under the parent key, or "-1" when the value is
        /// missing (the default passed in), when the key is missing (null result) or when the read
        /// throws. Callers never see null and must compare with "-1" themselves, as LastPingServer
        /// does. A DWORD value comes back as its decimal text through ToString.
        /// </summary>
        public static string GetRegString(string name)
        {
            try
            {
                // The "-1" default covers only a missing value; a missing key yields null, which
                // the next line maps to the same text.
                object val = Registry.GetValue(RegKeyRoot, name, "-1");
                string str = val == null ? "-1" : val.ToString();
                return str;
            }
            catch
            {
                // -1 means that the value either doesn't exist yet or is corrupted
                return "-1";
            }
        }

        /// <summary>
        /// Writes or overwrites a REG_SZ value and creates the key if needed. Unlike GetRegString
        /// it catches nothing, so a registry error such as missing write access reaches the caller.
        /// </summary>
        public static void SetRegString(string name, string val)
        {
            Registry.SetValue(RegKeyRoot, name, val, RegistryValueKind.String);
        }

        /// <summary>
        /// UserName, MachineId and MachineToken are read-only here and yield the text "-1" until
        /// something stores them.
        /// </summary>
        public static string UserName
        {
            get
            {
                return GetRegString("UserName");
            }
        }
        public static string MachineId
        {
            get
            {
                return GetRegString("MachineId");
            }
        }
        public static string MachineToken
        {
            get
            {
                return GetRegString("MachineToken");
            }
        }

        /// <summary>
        /// Read-write string stored under the parent key. An absent value reads as the literal
        /// "-1", not null, so a caller testing whether it is present must compare against that
        /// text.
        /// </summary>
        public static string SessionKey
        {
            get
            {
                return GetRegString("SessionKey");
            }
            set
            {
                SetRegString("SessionKey", value);
            }
        }

        public static string LastPingServer
        {
            get
            {
                string val = GetRegString("LastPingServer");
                // Maps the "-1" sentinel to null, so a caller can check for a stored server with a
                // null test. A stored empty string comes back as empty, not null.
                return (val == "-1") ? null : val;
            }
            set
            {
                // Assigning null does not remove the value, because Registry.SetValue rejects a
                // null value with ArgumentNullException.
                SetRegString("LastPingServer", value);
            }
        }

        public static string SessionKey2
        {
            get
            {
                return GetRegString("SessionKey2");
            }
            set
            {
                SetRegString("SessionKey2", value);
            }
        }
        public static bool SettingsExist
        {
            get
            {
                // A missing value gives back the boxed default false, and a missing Settings key
                // gives null, handled below. A stored DWORD arrives as a boxed int.
                object val = Registry.GetValue(RegSettingsRoot, "SettingsExist", false);
                if (val == null)
                    return false;
                // Convert.ToBoolean treats any nonzero int as true, so a stored 1 reads as true
                // and 0 as false.
                return Convert.ToBoolean(val);
            }
            set
            {
                // With RegistryValueKind.DWord the bool is stored as 1 or 0, which the getter
                // converts back. The same read/write pattern repeats for every bool option below,
                // differing only in the value name, the key and the fallback.
                Registry.SetValue(RegSettingsRoot, "SettingsExist", value, RegistryValueKind.DWord);
            }
        }
        public static bool FirstWizardDone
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "FirstWizardDone", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "FirstWizardDone", value, RegistryValueKind.DWord);
            }
        }

        public static bool InitialBackupDone
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "InitBackupDone", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "InitBackupDone", value, RegistryValueKind.DWord);
            }
        }

        // Time stamp of the last settings sync eg. 2017-08-30 16:33:32.6900-07:00
        public static DateTimeOffset SettingsTime
        {
            get
            {
                // A null default makes a missing value and a missing key look the same; both end
                // as DateTimeOffset.MinValue.
                object val = Registry.GetValue(RegKeyRoot, "SettingsTime", null);
                if (val == null)
                    return DateTimeOffset.MinValue;
                DateTimeOffset dto;
                // TryParse uses the current culture. Text it rejects also yields MinValue rather
                // than an exception, so this getter never throws on bad stored data.
                if (DateTimeOffset.TryParse(val.ToString(), out dto))
                    return dto;
                return DateTimeOffset.MinValue;
            }
            set
            {
                // Writes four fractional digits, so precision below 100 microseconds is lost on a
                // round trip: a time at 32.69004 seconds reads back as 32.6900.
                string str = value.ToString("yyyy-MM-dd HH:mm:ss.ffffzzz");
                Registry.SetValue(RegKeyRoot, "SettingsTime", str, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Deletes the SettingsTime value so that the getter falls back to MinValue. The key is
        /// opened writable because DeleteValue needs write access.
        /// </summary>
        public static void ClearSettingsTime()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Telmetra\telmetra", true))
                {
                    // Passing false means a missing value is not an error. If the subkey is
                    // absent, OpenSubKey returns null and this call throws; the catch absorbs that
                    // along with access errors, so the method never throws.
                    key.DeleteValue("SettingsTime", false);
                }
            }
            catch (Exception)
            {
            }
        }

        public static long LicExpiry
        {
            get
            {
                // LicExpiry uses -1 as its not-set result for both a missing value and a missing
                // key.
                object val = Registry.GetValue(RegKeyRoot, "LicExpiry", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                // Without an explicit kind, Registry.SetValue stores an Int64 as its decimal text
                // (REG_SZ). Convert.ToInt64 parses that text back, so the round trip still holds.
                // The same applies to SettingsSyncTime, the template times, LastBackupTime and
                // LastBackupSize.
                Registry.SetValue(RegKeyRoot, "LicExpiry", value);
            }
        }

        public static long SettingsSyncTime
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "SettingsSyncTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "SettingsSyncTime", value);
            }
        }

        public static UInt32 BlockSize
        {
            get
            {
                // 0 is the not-set result here, for a missing value as well as a missing key.
                object val = Registry.GetValue(RegSettingsRoot, "BlockSize", 0);
                if (val == null)
                    return 0;
                return Convert.ToUInt32(val);
            }
            set
            {
                // A UInt32 written without a kind is also stored as REG_SZ text, which
                // Convert.ToUInt32 parses on the next read.
                Registry.SetValue(RegSettingsRoot, "BlockSize", value);
            }
        }

        public static bool LeaveSnapshot
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "LeaveSnapshot", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "LeaveSnapshot", value, RegistryValueKind.DWord);
            }
        }

        public static bool EnableDebugLogging
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "EnableDebugLogging", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "EnableDebugLogging", value, RegistryValueKind.DWord);
            }
        }

        public static void DisableWindowsBackupMonitoring()
        {
        }

        public static long ImaSeq
        {
            get
            {
                // Unlike the time values above, ImaSeq is written as a REG_QWORD and read back as
                // a boxed long. 0 is the fallback for a missing value or key.
                object val = Registry.GetValue(RegKeyRoot, "ImaSeq", 0);
                if (val == null)
                    return 0;
                return Convert.ToInt64(val);
            }
            set
            {
                // The explicit QWord kind keeps the full 64-bit range as a number rather than as
                // text.
                Registry.SetValue(RegKeyRoot, "ImaSeq", value, RegistryValueKind.QWord);
            }
        }


        // time of last template version sync 
        public static long TemplSyncTime
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "TemplSyncTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "TemplSyncTime", value);
            }
        }

        // time of last template version check
        public static long TemplCheckTime
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "TemplCheckTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "TemplCheckTime", value);
            }
        }

        // time of last backup
        public static long LastBackupTime
        {
            get
            {
                object val = Registry.GetValue(RegKeyRoot, "LastBackupTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegKeyRoot, "LastBackupTime", value);
            }
        }

        public static long LastBackupSize
        {
            get
            {
                object val = Registry.GetValue(RegKeyRoot, "LastBackupSize", 0);
                if (val == null)
                    return 0;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegKeyRoot, "LastBackupSize", value);
            }
        }

        public static bool RegedWithUpdater
        {
            get
            {
                // Stored under the parent key, not the Settings subkey, so it survives a rewrite
                // of the option values.
                object val = Registry.GetValue(RegKeyRoot, "RegedWithUpdater", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegKeyRoot, "RegedWithUpdater", value, RegistryValueKind.DWord);
            }
        }
        private static bool UseTpp
        {
            get
            {
                // The private options from here on use the same Settings subkey and fallback
                // pattern as the public ones above.
                object val = Registry.GetValue(RegSettingsRoot, "UseTpp", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "UseTpp", value, RegistryValueKind.DWord);
            }
        }
        private static bool RunAsSoonAsPossible
        {
            get
            {
                // One of the few bools that defaults to true. A missing value and a missing
                // Settings key both read as true, so it must be written as false explicitly to
                // turn it off.
                object val = Registry.GetValue(RegSettingsRoot, "RunAsSoonAsPossible", true);
                if (val == null)
                    return true;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "RunAsSoonAsPossible", value, RegistryValueKind.DWord);
            }
        }
        private static bool BackupRunning
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "BackupRunning", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "BackupRunning", value, RegistryValueKind.DWord);
            }
        }

        // last start time of a backup process in UTC FILE_TIME format.
        private static Int64 LastStartTime
        {
            get
            {
                // -1 marks that no time is recorded. A stored REG_QWORD comes back as a boxed
                // long, which Convert.ToInt64 returns unchanged.
                object val = Registry.GetValue(RegSettingsRoot, "LastStartTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "LastStartTime", value, RegistryValueKind.QWord);
            }
        }
        private static Int64 LastAVPTTime
        {
            get
            {
                // Same QWORD storage and -1 fallback as LastStartTime.
                object val = Registry.GetValue(RegSettingsRoot, "LastAVPTTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "LastAVPTTime", value, RegistryValueKind.QWord);
            }
        }
        // last end time of a backup process in UTC FILE_TIME format.
        private static Int64 LastEndTime
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "LastEndTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "LastEndTime", value, RegistryValueKind.QWord);
            }
        }

        // last service fetch time in UTC FILE_TIME format - used to get RestorePath.xml from server
        private static Int64 LastRestFetch
        {
            get
            {
                // -1 marks that no fetch is recorded, for a missing value or a missing key.
                object val = Registry.GetValue(RegSettingsRoot, "LastRestFetch", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "LastRestFetch", value, RegistryValueKind.QWord);
            }
        }

        // -1 unknown, otherwise a valid HRESULT from Windows Backup operation
        private static int LastResult
        {
            get
            {
                // A failing HRESULT has its high bit set, so it is negative as an Int32. Stored as
                // a DWORD, it comes back as that same negative int.
                object val = Registry.GetValue(RegSettingsRoot, "LastResult", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt32(val);
            }
            set
            {
                // The DWord kind with an int keeps the exact 32-bit pattern, including negative
                // values.
                Registry.SetValue(RegSettingsRoot, "LastResult", value, RegistryValueKind.DWord);
            }
        }
        private static int ScheduleBits
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "ScheduleBits", 0);
                if (val == null)
                    return 0;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "ScheduleBits", value, RegistryValueKind.DWord);
            }
        }

        private static bool BackupFullSystem
        {
            get
            {
                // Defaults to true like RunAsSoonAsPossible, so a fresh install reads as a
                // full-system backup until this is set to false.
                object val = Registry.GetValue(RegSettingsRoot, "BackupFullSystem", true);
                if (val == null)
                    return true;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "BackupFullSystem", value, RegistryValueKind.DWord);
            }
        }

        private static List<string> BackupSources
        {
            get
            {
                // The cast expects a REG_MULTI_SZ value, which GetValue returns as string[]. A
                // missing value or key gives an empty list. Each get builds a new list, so adding
                // to it changes nothing stored until the list is assigned back.
                string[] paths = (string[])Registry.GetValue(RegSettingsRoot, "BackupSources", null);
                if (paths == null)
                {
                    return new List<string>();
                }
                return new List<string>(paths);
            }
            set
            {
                // ToArray yields a string[], which SetValue stores as REG_MULTI_SZ, replacing the
                // whole previous list. The assigned collection must not be null.
                Registry.SetValue(RegSettingsRoot, "BackupSources", value.ToArray());
            }
        }

        private static ObservableCollection<string> ExcludePaths
        {
            get
            {
                // Same multi-string storage as BackupSources. The ObservableCollection returned is
                // a fresh copy, so edits and their change notifications reach the registry only
                // when the collection is assigned back.
                string[] paths = (string[])Registry.GetValue(RegSettingsRoot, "ExcludePaths", null);
                if (paths == null)
                {
                    return new ObservableCollection<string>();
                }
                return new ObservableCollection<string>(paths);
            }
            set
            {
                // Replaces the stored list in full with the collection's current items, in order.
                Registry.SetValue(RegSettingsRoot, "ExcludePaths", value.ToArray());
            }
        }

        private static ObservableCollection<string> ExcludeFiles
        {
            get
            {
                // Same copy-out, assign-back behaviour as ExcludePaths, under its own value name.
                string[] paths = (string[])Registry.GetValue(RegSettingsRoot, "ExcludeFiles", null);
                if (paths == null)
                {
                    return new ObservableCollection<string>();
                }
                return new ObservableCollection<string>(paths);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "ExcludeFiles", value.ToArray());
            }
        }
        private static DataTable EmailRecipients
        {
            get
            {
                // Each REG_MULTI_SZ entry holds one recipient as "flag|name|address", where the
                // flag is text that Convert.ToBoolean accepts, such as true or false.
                string[] recipients = (string[])Registry.GetValue(RegSettingsRoot, "EmailRecipients", null);
                // The three columns are built on every read. The setter reads them by position, so
                // the order Selected, name, address must stay matched.
                DataTable tbl = new DataTable();
                tbl.Columns.Add("Selected", typeof(bool));
                tbl.Columns.Add("Recipient Name", typeof(string));
                tbl.Columns.Add("Recipient Email Address", typeof(string));
                if (recipients == null)
                {
                    // With nothing stored, the table still gets one blank row, so the caller
                    // always receives at least one row.
                    DataRow emptyRow = tbl.NewRow();
                    tbl.Rows.Add(emptyRow);
                    return tbl;
                }
                for (int i = 0; i < recipients.Length; i++)
                {
                    // Entries are skipped, not reported, when they are blank, do not split into
                    // exactly three parts, or lack a name or address.
                    if (recipients[i] == "")
                        continue;
                    // A name or address that contains '|' splits into more than three parts, so
                    // that entry is skipped by the check below.
                    string[] parts = recipients[i].Split('|');
                    if (parts == null || parts.Length != 3)
                        continue;
                    if (parts[1] == "" || parts[2] == "")
                        continue;

                    DataRow row = tbl.NewRow();
                    // parts[0] must be Boolean text such as "true" or "False"; any other text
                    // makes Convert.ToBoolean throw FormatException out of the getter.
                    row[0] = Convert.ToBoolean(parts[0]);
                    row[1] = parts[1];
                    row[2] = parts[2];

                    tbl.Rows.Add(row);
                }
                // If every stored entry was filtered out, the same single blank row is added as in
                // the nothing-stored case.
                if (tbl.Rows.Count == 0)
                {
                    DataRow emptyRow = tbl.NewRow();
                    tbl.Rows.Add(emptyRow);
                }
                return tbl;
            }
            set
            {
                List<string> vals = new List<string>();
                foreach (DataRow row in value.Rows)
                {
                    // Rows with an empty name or address are skipped. The blank placeholder row
                    // holds DBNull, whose ToString is empty, so it is never saved.
                    if (row[1].ToString() == "" || row[2].ToString() == "")
                        continue;

                    // A DBNull or false Selected cell is written as "false". For example, a row
                    // (true, N, A) becomes "true|N|A", which the getter splits back into the same
                    // three cells.
                    string join = String.Format("{0}|{1}|{2}",
                                                (Convert.IsDBNull(row[0]) == false && Convert.ToBoolean(row[0])) ? "true" : "false",
                                                row[1],
                                                row[2]
                        );
                    vals.Add(join);
                }
                // The list replaces the stored value in full. If every row was skipped, an empty
                // multi-string is written, which reads back as one blank row.
                Registry.SetValue(RegSettingsRoot, "EmailRecipients", vals.ToArray());
            }
        }

        private static bool EnableBackupLogging
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "EnableBackupLogging", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "EnableBackupLogging", value, RegistryValueKind.DWord);
            }
        }

        private static bool SaveOnlyLastLog
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "SaveOnlyLastLog", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "SaveOnlyLastLog", value, RegistryValueKind.DWord);
            }
        }

        private static String LogFileLocation
        {
            get
            {
                // LogFileLocation and the other path strings below return an empty string when
                // unset. Their setters store REG_SZ because the value is a string.
                object val = Registry.GetValue(RegSettingsRoot, "LogFileLocation", "");
                if (val == null)
                    return "";
                return val.ToString();
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "LogFileLocation", value);
            }
        }

        private static String SelectedRestorePath
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "SelectedRestorePath", "");
                if (val == null)
                    return "";
                return val.ToString();
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "SelectedRestorePath", value);
            }
        }

        private static bool EnableCallLogging
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "EnableCallLogging", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "EnableCallLogging", value, RegistryValueKind.DWord);
            }
        }

        private static String CallLogLocation
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "CallLogLocation", "");
                // Same empty-string fallback as LogFileLocation.
                if (val == null)
                    return "";
                return val.ToString();
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "CallLogLocation", value);
            }
        }

        private static bool EnableEmailAlerts
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "EnableEmailAlerts", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "EnableEmailAlerts", value, RegistryValueKind.DWord);
            }
        }
        private static bool EnableAutoBackup
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "EnableAutoBackup", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "EnableAutoBackup", value, RegistryValueKind.DWord);
            }
        }

        private static int RepeateUnit
        {
            get
            {
                // RepeateUnit and RepeateNumber use -1 for not set. An int written without a kind
                // is stored as a REG_DWORD and comes back as a boxed int.
                object val = Registry.GetValue(RegSettingsRoot, "RepeateUnit", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "RepeateUnit", value);
            }
        }

        private static int RepeateNumber
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "RepeateNumber", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "RepeateNumber", value);
            }
        }

        // next start time of a backup process in UTC FILE_TIME format.
        private static Int64 NextBackupStartTime
        {
            get
            {
                // -1 marks that no next start is recorded, for a missing value or key alike.
                object val = Registry.GetValue(RegSettingsRoot, "NextBackupStartTime", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "NextBackupStartTime", value, RegistryValueKind.QWord);
            }
        }

        // backup size limit - in MB
        private static Int64 MaxBackupStageSize
        {
            get
            {
                // -1 is returned when no limit is stored.
                object val = Registry.GetValue(RegSettingsRoot, "MaxBackupStageSize", -1);
                if (val == null)
                    return -1;
                return Convert.ToInt64(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "MaxBackupStageSize", value, RegistryValueKind.QWord);
            }
        }

        // where to save the backup stage data
        private static String BackupStageLocation
        {
            get
            {
                // An empty string means no location is stored.
                object val = Registry.GetValue(RegSettingsRoot, "BackupStageLocation", "");
                if (val == null)
                    return "";
                return val.ToString();
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "BackupStageLocation", value);
            }
        }

        private static int DriveReadSpeed
        {
            get
            {
                // Falls back to 3 for a missing value or a missing key.
                object val = Registry.GetValue(RegSettingsRoot, "DriveReadSpeed", 3);
                if (val == null)
                    return 3;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "DriveReadSpeed", value);
            }
        }
        private static int PeakTppSpeed
        {
            get
            {
                // PeakTppSpeed and NightTppSpeed both fall back to 100 when unset.
                object val = Registry.GetValue(RegSettingsRoot, "PeakTppSpeed", 100);
                if (val == null)
                    return 100;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "PeakTppSpeed", value);
            }
        }
        private static int NightTppSpeed
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "NightTppSpeed", 100);
                if (val == null)
                    return 100;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "NightTppSpeed", value);
            }
        }
        private static bool EnableBackupTimeout
        {
            get
            {
                object val = Registry.GetValue(RegSettingsRoot, "EnableBackupTimeout", false);
                if (val == null)
                    return false;
                return Convert.ToBoolean(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "EnableBackupTimeout", value, RegistryValueKind.DWord);
            }
        }

        private static int BackupTimeoutIdx
        {
            get
            {
                // Falls back to 0, the same result as a stored 0, so an unset index and index 0
                // read the same.
                object val = Registry.GetValue(RegSettingsRoot, "BackupTimeoutIdx", 0);
                if (val == null)
                    return 0;
                return Convert.ToInt32(val);
            }
            set
            {
                Registry.SetValue(RegSettingsRoot, "BackupTimeoutIdx", value);
            }
        }
    }
}
