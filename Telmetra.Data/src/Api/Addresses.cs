/*
 * Holds the server roots and endpoint paths that the API clients post to. Auth groups the
 * authentication server and its one path, and Rw groups a second server with its /recovery calls
 * and its per-session /recovery-session calls. The paths are relative and are resolved against the
 * HttpClient base address set in ApiClientBase.
 */
using System;

namespace Telmetra.Data.Api
{
    class Addresses
    {
        internal class Auth
        {
            public const string Prefix = "/auth";
            /// <summary>
            /// AuthClient reads this static field in its constructor, so reassigning it only
            /// reaches clients built afterwards.
            /// </summary>
            public static string Server = "https://auth01.recovery.example";
            /// <summary>
            /// Prefix already holds /auth and the format adds another /auth, so the value is
            /// /auth/auth/Authenticate.
            /// </summary>
            public static string Authenticate = String.Format("{0}/auth/Authenticate", Prefix);
        }

        internal class Rw
        {
            public static string Server = "https://rw01.recovery.example";
            public static string GetMachines = "/recovery/GetMachines";
            public static string GetSnapshots = "/recovery/GetSnapshots";
            public static string GetSnapshotDb = "/recovery/GetSnapshotDb";
            public static string StartSession = "/recovery/StartSession";
            public static string RemoveSnapshotDb = "/recovery/RemoveSnapshotDb";
            
            public static string Ping = "/recovery-session/Ping";
            public static string AddCommand = "/recovery-session/AddCommand";
            public static string CommandStatus = "/recovery-session/CommandStatus";

            public static string AddSecList = "/recovery-session/AddSecList";
            public static string SecDataList = "/recovery-session/SecDataList";
            public static string GetSecData = "/recovery-session/GetSecData";
            public static string AddFileList = "/recovery-session/AddFileList";
            public static string DelSecData = "/recovery-session/DelSecData";
            public static string FileDataList = "/recovery-session/FileDataList";
            public static string GetFileData = "/recovery-session/GetFileData";
            public static string DelFileData = "/recovery-session/DelFileData";

            public static string MarkFileListFetched = "/recovery-session/MarkFileListFetched";
            public static string EndSession = "/recovery-session/EndSession";
        }

        
    }
}
