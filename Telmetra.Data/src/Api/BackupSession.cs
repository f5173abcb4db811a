/*
 * Describes a backup record as received from the server, plus its list response. Label2 combines
 * the parsed end time, the size text from Formaters.FormatSize and the file count with group
 * separators, e.g. 12345 as 12,345 under en-US.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Handlers;
using System.Windows;
using Newtonsoft.Json;

namespace Telmetra.Data.Api
{ 
    public class BackupSession
    {
        public string ID_BACKUP { get; set; }
        public string StartTime { get; set; }
        public string BackupStatus { get; set; }
        public string BackupType { get; set; }
        public string BackupName { get; set; }
        public string EndTime { get; set; }

        public string Label2
        {
            get
            {
                string lbl = String.Format("Backup Time: {0}, {1} in {2:N0} files", LocalBackupTime, Formaters.FormatSize(TotalData), TotalFiles);
                return lbl;
            }
        }

        public DateTime LocalBackupTime
        {
            get
            {
                DateTime dt;
                // EndTime is parsed with the current culture; a null or unreadable value yields
                // DateTime.MinValue, which then appears in Label2.
                if (DateTime.TryParse(EndTime, out dt))
                {
                    return dt;
                }
                return DateTime.MinValue;
            }
        }

        public long TotalData { get; set; }
        public long TotalFiles { get; set; }
        public long TotalFolders { get; set; }
    }

    public class BackupSessionsResp : GenericResponse
    {
        public List<BackupSession> Backups { get; set; }
    }
}
