using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telmetra.Data.WebApi
{
    /// <summary>
    /// Base of every response; also sent as the body of calls that carry no data. Status "Ok" means
    /// success.
    /// </summary>
    public class GenericResponse
    {
        public String Status { get; set; }

        public ErrorCodes Error { get; set; }

        public String ErrorMessage { get; set; }

        public String ErrorDetails { get; set; }

        /// <summary>
        /// Set on the client side only, when a request fails; never sent or read as JSON.
        /// </summary>
        [JsonIgnore]
        public Exception exception { get; set; }
    }

    #region Auth

    public class AuthRequest
    {
        public String Login { get; set; }

        public String MachineId { get; set; }

        public String MachineToken { get; set; }

        public String SessionKey { get; set; }
    }

    public class AuthResponse : GenericResponse
    {
        public String Token { get; set; }

        public String SessionKey { get; set; }

        /// <summary>
        /// Licence expiry in seconds since the Unix epoch.
        /// </summary>
        public Int64 LicExpiry { get; set; }

        public LicenseInfo License { get; set; }
    }

    public class FixSessionReq
    {
        public String Login { get; set; }

        public String MachineId { get; set; }

        public String MachineToken { get; set; }

        public String SessionKey2 { get; set; }
    }

    public class FixSessionResp : GenericResponse
    {
        public String SessionKey { get; set; }
    }

    /// <summary>
    /// Action is "Request" or "Commit"; SessionKey3 is sent with "Commit" only.
    /// </summary>
    public class CommitSessionReq
    {
        public String Action { get; set; }

        public String Login { get; set; }

        public String MachineId { get; set; }

        public String MachineToken { get; set; }

        public String SessionKey { get; set; }

        public String SessionKey2 { get; set; }

        public String SessionKey3 { get; set; }
    }

    public class CommitSessionResp : GenericResponse
    {
        public String SessionKey3 { get; set; }
    }

    public class MachineRegistrationReq
    {
        public String BiosSerial { get; set; }

        public String BiosName { get; set; }

        public String BiosVersion { get; set; }

        public String CpuName { get; set; }

        public String CpuId { get; set; }

        public String HDDMake { get; set; }

        public String HDDSerial { get; set; }

        public int ProductType { get; set; }

        public String MachineName { get; set; }

        public int OSBuild { get; set; }

        public int OSMajor { get; set; }

        public int OSMinor { get; set; }

        public int PlatformId { get; set; }

        public int IsServer { get; set; }
    }

    /// <summary>
    /// The identity that the server issues to a newly registered machine; the window stores it
    /// for the later Authenticate calls.
    /// </summary>
    public class MachineRegistrationResp : GenericResponse
    {
        public String MachineId { get; set; }

        public String MachineToken { get; set; }

        public String SessionKey { get; set; }

        public String SessionKey2 { get; set; }
    }

    #endregion Auth

    #region License

    /// <summary>
    /// Dates are kept as the server's text; GetDateTime parses them.
    /// </summary>
    public class LicenseInfo
    {
        public String ActivationDate { get; set; }

        public String ExpiryDate { get; set; }

        public bool IsTrial { get; set; }

        public Int64 StorageLimitMB { get; set; }

        public bool TppAllowed { get; set; }

        /// <summary>
        /// Null or empty text (no licence stored) gives null instead of throwing.
        /// </summary>
        public static LicenseInfo FromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<LicenseInfo>(json);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// An unparsable or null date yields DateTimeOffset.MinValue instead of throwing, as in
        /// ServerTimeResp.
        /// </summary>
        public DateTimeOffset GetDateTime(string date)
        {
            DateTimeOffset result;
            return DateTimeOffset.TryParse(date, out result) ? result : DateTimeOffset.MinValue;
        }
    }

    public class LicenseInfoResp : GenericResponse
    {
        public LicenseInfo License { get; set; }
    }

    #endregion License

    #region Backup servers

    public class BackupServer
    {
        public String Fqdn { get; set; }

        public String Ip { get; set; }

        public int DayPriority { get; set; }

        public int NightPriority { get; set; }

        /// <summary>
        /// Round-trip time in ms of the last ping; set by ServerSelector.
        /// </summary>
        public Int64 PingTime { get; set; }
    }

    /// <summary>
    /// Day and Night are the UTC start times as TimeSpan text, e.g. "21:30:00"; they are cached
    /// as given in the sync store.
    /// </summary>
    public class ServerTimes
    {
        public String Day { get; set; }

        public String Night { get; set; }

        /// <summary>
        /// Parsed from Day on every read; unparsable or null text yields TimeSpan.Zero.
        /// </summary>
        public TimeSpan DayStartTime
        {
            get
            {
                TimeSpan result;
                return TimeSpan.TryParse(this.Day, out result) ? result : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Parsed from Night on every read; unparsable or null text yields TimeSpan.Zero.
        /// </summary>
        public TimeSpan NightStartTime
        {
            get
            {
                TimeSpan result;
                return TimeSpan.TryParse(this.Night, out result) ? result : TimeSpan.Zero;
            }
        }
    }

    public class BackupServerResp : GenericResponse
    {
        public List<BackupServer> Servers { get; set; }

        public ServerTimes Time { get; set; }
    }

    #endregion Backup servers

    #region Backup sessions

    /// <summary>
    /// One staged archive in the service's upload queue. ArchName is the full path.
    /// </summary>
    public class UploadItem
    {
        public String ArchName { get; set; }

        public String SubSessionKey { get; set; }

        public Int64 ArchSize { get; set; }

        /// <summary>
        /// Bytes sent by the last write.
        /// </summary>
        public Int64 NewTransfer { get; set; }

        public Int64 Transferred { get; set; }

        public bool Uploading { get; set; }
    }

    public class StartBackupReq
    {
        /// <summary>
        /// "Scheduled" or "Manual".
        /// </summary>
        public String BackupType { get; set; }

        public Int64 StartSeq { get; set; }

        public String SessionCode { get; set; }

        public String BackupName { get; set; }

        public String ClientVersion { get; set; }
    }

    public class StartBackupResp : GenericResponse
    {
        public String BackupTicket { get; set; }

        public Int64 StartTime { get; set; }
    }

    public class EndBackupReq
    {
        public String BackupTicket { get; set; }

        public Int64 EndSeq { get; set; }

        public int NumTBAs { get; set; }

        public Int64 UploadSize { get; set; }

        public Int64 BackupSize { get; set; }

        public Int64 TotalData { get; set; }

        public Int64 TotalFiles { get; set; }

        public Int64 BackedupFiles { get; set; }

        public Int64 NewDataSize { get; set; }

        public Int64 NewFileCount { get; set; }
    }

    public class ResumeBackupReq
    {
        public String BackupTicket { get; set; }
    }

    public class StartSubSessionReq
    {
        public String BackupTicket { get; set; }

        public Int64 StartSeq { get; set; }
    }

    public class StartSubSessionResp : GenericResponse
    {
        public String SubTicket { get; set; }
    }

    /// <summary>
    /// Only SubTicket is set when the sub-session is marked done.
    /// </summary>
    public class EndSubSessionReq
    {
        public String SubTicket { get; set; }

        public Int64 EndSeq { get; set; }

        public int NumTBAs { get; set; }

        public Int64 UploadSize { get; set; }
    }

    public class BlockSizeReq
    {
        public int BlockSize { get; set; }
    }

    public class BlockSizeResp : GenericResponse
    {
        public int BlockSize { get; set; }
    }

    #endregion Backup sessions

    #region Status and settings

    public class ClientVersionReq
    {
        public String ClientVersion { get; set; }
    }

    public class StatusReportReq
    {
        public bool IsBackupRunning { get; set; }

        /// <summary>
        /// "Idle", "Running" or "Paused".
        /// </summary>
        public String BackupState { get; set; }

        public int BackupProgress { get; set; }

        public Int64 BackupSize { get; set; }
    }

    /// <summary>
    /// A command queued on the portal; Command is "Start", "Pause", "Resume" or "Abort".
    /// </summary>
    public class PortalCommand
    {
        public Int64 Id { get; set; }

        public String Command { get; set; }
    }

    public class StatusReportResp : GenericResponse
    {
        public SettingsResp Settings { get; set; }

        public List<PortalCommand> Commands { get; set; }
    }

    public class SettingsResp
    {
        public String SettingsTime { get; set; }

        /// <summary>
        /// Parsed from SettingsTime on every read; unparsable or null text yields
        /// DateTimeOffset.MinValue.
        /// </summary>
        public DateTimeOffset SettingsDateTime
        {
            get
            {
                DateTimeOffset result;
                return DateTimeOffset.TryParse(this.SettingsTime, out result) ? result : DateTimeOffset.MinValue;
            }
        }
    }

    public class ServerSettingsResp : GenericResponse
    {
        public ClientSettings Settings { get; set; }
    }

    #endregion Status and settings

    #region Templates

    /// <summary>
    /// A dedupe template. _DateUpdated is the server's update time in a response, and the local
    /// UTC time of the last sync in the client db; a missing date reads as DateTime.MinValue.
    /// </summary>
    public class Template
    {
        public int Id { get; set; }

        public String Name { get; set; }

        public int Files { get; set; }

        public Int64 Size { get; set; }

        public DateTime _DateUpdated { get; set; }
    }

    public class TemplateResp : GenericResponse
    {
        public Template Template { get; set; }
    }

    #endregion Templates

    public static class ApiHelper
    {
        /// <summary>
        /// Largest number of items in one chunk.
        /// </summary>
        const int ChunkSize = 1000;

        /// <summary>
        /// Splits a list into chunks of at most ChunkSize items, in order; an empty list gives no
        /// chunk.
        /// </summary>
        public static List<List<T>> SplitList<T>(List<T> items)
        {
            var chunks = new List<List<T>>();
            for (int i = 0; i < items.Count; i += ChunkSize)
            {
                chunks.Add(items.GetRange(i, Math.Min(ChunkSize, items.Count - i)));
            }
            return chunks;
        }
    }
}
