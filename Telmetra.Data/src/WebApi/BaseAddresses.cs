/*
 * Holds the server base URLs and route paths for the three web services the client talks to: Auth,
 * Bw and Rw. Callers join a Server value with one of the paths. The Auth methods do this through
 * ApiClientBase, and the uploader appends SendArchive to its own base address.
 */
namespace Telmetra.Data.WebApi
{
    public class BaseAddresses
    {
        /// <summary>
        /// Server and Prefix here are constants. Each path is built once by string.Format when the
        /// class is first used, so RegisterMachine becomes "/auth/authm/Register".
        /// </summary>
        internal class Auth
        {
            public const string Server =
                "https://auth01.backup.example";
            public const string Prefix = "/auth";
            public static string RegisterMachine = string.Format("{0}/authm/Register", Prefix);
            public static string AuthenticateMachine = string.Format("{0}/authm/Authenticate", Prefix);
            public static string FixSession = string.Format("{0}/authm/FixSession", Prefix);
            public static string CommitSession = string.Format("{0}/authm/CommitSession", Prefix);
            public static string BackupServers = string.Format("{0}/name/BackupServers", Prefix);
            /// <summary>
            /// ServerTime does not start with Prefix, so it resolves to a root-level route on the
            /// Auth server.
            /// </summary>
            public static string ServerTime = "/options/ServerTime";
        }

        internal class Bw
        {
            /// <summary>
            /// Server and Prefix are writable statics. BwBackup reads Server each time an instance
            /// is constructed. The paths below are computed from Prefix only once, in the static
            /// initializers, so assigning a new Prefix later leaves them unchanged.
            /// </summary>
            public static string Server = 
                "https://bw01.backup.example";
            public static string Prefix = "/bw";

            public static string SaveSettings = string.Format("{0}/machine/UpdateMachineSettings", Prefix);
            public static string GetBlockSize = string.Format("{0}/machine/GetBlockSize", Prefix);
            public static string SetBlockSize = string.Format("{0}/machine/SetBlockSize", Prefix);
            public static string UpdateBlockSize = string.Format("{0}/machine/UpdateBlockSize", Prefix);
            public static string SetClientVersion = string.Format("{0}/machine/SetClientVersion", Prefix);
            public static string StartBackup = string.Format("{0}/machine/StartBackup", Prefix);
            public static string EndBackup = string.Format("{0}/machine/EndBackup", Prefix);
            public static string BackupResult = string.Format("{0}/machine/BackupResult", Prefix);
            public static string ResumeBackup = string.Format("{0}/machine/ResumeBackup", Prefix);
            public static string StartSubSession = string.Format("{0}/machine/StartSubSession", Prefix);
            /// <summary>
            /// Names and routes differ here: CompleteSubSession points at ".../EndSubSession" and
            /// EndSubSession at ".../DoneSubSession". BwBackup's methods of the same names use them
            /// that way.
            /// </summary>
            public static string CompleteSubSession = string.Format("{0}/machine/EndSubSession", Prefix);
            public static string EndSubSession = string.Format("{0}/machine/DoneSubSession", Prefix);
            public static string ReportOnline = string.Format("{0}/machine/ReportOnline", Prefix);
            public static string CancelBackup = string.Format("{0}/machine/CancelBackup", Prefix);
            public static string AbortBackup = string.Format("{0}/machine/AbortBackup", Prefix);
            public static string CommandExecuted = string.Format("{0}/machine/CommandExecuted", Prefix);
            public static string GetLicenseInfo = string.Format("{0}/machine/GetLicenseInfo", Prefix);
            public static string GetMachineSettings = string.Format("{0}/machine/GetMachineSettings", Prefix);
            /// <summary>
            /// SendArchive resolves to "/bw/backup/UploadTBA"; the uploader posts archive files to
            /// it with an ID_BACKUPSUB query string appended.
            /// </summary>
            public static string SendArchive = string.Format("{0}/backup/UploadTBA", Prefix);
            public static string SaveLog = string.Format("{0}/backup/SaveLog", Prefix);
            public static string SaveSnapshot = string.Format("{0}/backup/SaveSnapshot", Prefix);

            public static string GetTemplate = string.Format("{0}/templates/GetTemplate", Prefix);
            public static string GetTemplateDB = string.Format("{0}/templates/GetTemplateDB", Prefix);
            public static string SaveDebugLog = string.Format("{0}/debuglog/Save", Prefix);
        }

        public class Rw
        {
            public static string Server = 
                "https://rw01.backup.example";
            public static string Prefix = "";

            /// <summary>
            /// These paths are written out in full and do not use Prefix, so they are rooted
            /// directly at Server.
            /// </summary>
            public static string GetFsDb = "/restore/GetFSDB";
            public static string StartSession = "/restore/StartSession";
            public static string Ping = "/restore-session/Ping";
            public static string AddCommand = "/restore-session/AddCommand";
            public static string CommandStatus = "/restore-session/CommandStatus";
            public static string AddFileList = "/restore-session/AddFileList";
            public static string FileDataList = "/restore-session/FileDataList";
            public static string MarkFileListFetched = "/restore-session/MarkFileListFetched";
            public static string DelFileData = "/restore-session/DelFileData";
            public static string EndSession = "/restore-session/EndSession";
        }
    }
}
