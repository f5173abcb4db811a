// The calls of the BackupCloud stand-in (see Program.cs) and the state they keep. Files under the
// data folder:
//   client/version.txt                                         the newest client version (written by hand)
//   registered/<MachineId>.json                               a registration and the identity issued
//   machines/<key>/machine.json                                settings, portal commands, block size,
//                                                              open backup, sub-session -> backup
//   machines/<key>/backups/<BackupTicket>/backup.json          a backup session and its sub-sessions
//   machines/<key>/backups/<BackupTicket>/snapshot/<file>      the snapshot sent with SaveSnapshot
//   machines/<key>/backups/<BackupTicket>/<SubTicket>/<file>   the archives sent with UploadTBA
//   machines/<key>/logs/<yyyyMMddHHmmss> <kind> <file>         logs sent to the debug log store
//   machines/<key>/fs.db                                       the last fs.db built (Restore.cs)
//   machines/<key>/restores/<RestoreId>/session.json, <part>   a restore session and its parts
// <key> is Program.MachineKey(token). Tickets and ids are 32 hex digits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Telmetra.Data;
using Telmetra.Data.WebApi;

namespace Telmetra.Stubs.BackupCloud
{
    public class MachineState
    {
        public string ClientVersion;
        public StatusReportReq LastStatus;
        public string LastSeen;
        public ClientSettings Settings;
        public string SettingsTime;
        public List<PortalCommand> Commands = new List<PortalCommand>();
        public long LastCommandId;
        public int BlockSize;
        /// <summary>
        /// The ticket of the backup that is started and not yet ended, or null.
        /// </summary>
        public string OpenBackup;
        /// <summary>
        /// Sub-session ticket to backup ticket.
        /// </summary>
        public Dictionary<string, string> SubSessions = new Dictionary<string, string>();
    }

    public class SubSessionState
    {
        public StartSubSessionReq Start;
        /// <summary>
        /// Set by EndSubSession (the engine's CompleteSubSession): the last sequence and the number
        /// of archives to expect.
        /// </summary>
        public EndSubSessionReq End;
        /// <summary>
        /// Set by DoneSubSession once every archive is here.
        /// </summary>
        public bool Done;
    }

    public class BackupState
    {
        public string BackupTicket;
        public StartBackupReq Start;
        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long StartTime;
        public EndBackupReq End;
        public long EndTime;
        public Dictionary<string, SubSessionState> SubSessions = new Dictionary<string, SubSessionState>();
    }

    public static partial class Program
    {
        /// <summary>
        /// The upload server that BackupServers names, and its peak and night start times (UTC).
        /// </summary>
        const string UploadServer = "bw01.backup.example";
        const string DayStart = "09:00:00";
        const string NightStart = "19:00:00";

        static readonly object s_Lock = new object();

        static readonly Dictionary<string, Func<Call, object>> s_Routes = new Dictionary<string, Func<Call, object>>
        {
            { "/auth/authm/Register", Register },
            { "/auth/authm/Authenticate", RefuseLicence },
            { "/auth/authm/FixSession", RefuseLicence },
            { "/auth/authm/CommitSession", RefuseLicence },
            { "/bw/machine/GetLicenseInfo", RefuseLicence },
            { "/options/ServerTime", ServerTime },
            { "/auth/name/BackupServers", BackupServers },
            { "/bw/machine/SetClientVersion", SetClientVersion },
            { "/bw/machine/ReportOnline", ReportOnline },
            { "/bw/machine/CommandExecuted", CommandExecuted },
            { "/portal/AddCommand", AddCommand },
            { "/bw/machine/UpdateMachineSettings", UpdateMachineSettings },
            { "/bw/machine/GetMachineSettings", GetMachineSettings },
            { "/bw/machine/GetBlockSize", GetBlockSize },
            { "/bw/machine/SetBlockSize", SetBlockSize },
            { "/bw/machine/StartBackup", StartBackup },
            { "/bw/machine/ResumeBackup", ResumeBackup },
            { "/bw/machine/EndBackup", EndBackup },
            { "/bw/machine/StartSubSession", StartSubSession },
            { "/bw/machine/EndSubSession", EndSubSession },
            { "/bw/machine/DoneSubSession", DoneSubSession },
            { "/bw/backup/UploadTBA", UploadTBA },
            { "/bw/backup/SaveSnapshot", SaveSnapshot },
            { "/bw/debuglog/Save", SaveDebugLog },
            { "/restore/GetFSDB", GetFSDB },
            { "/restore/StartSession", StartRestoreSession },
            { "/restore-session/AddCommand", AddRestoreCommand },
            { "/restore-session/CommandStatus", RestoreCommandStatus },
            { "/restore-session/AddFileList", AddFileList },
            { "/restore-session/FileDataList", FileDataList },
            { "/restore-session/MarkFileListFetched", MarkFileListFetched },
            { "/restore-session/DelFileData", DelFileData },
            { "/restore-session/EndSession", EndRestoreSession },
            { "/asm/", GetPart },
        };

        /// <summary>
        /// The calls that take no token.
        /// </summary>
        static readonly HashSet<string> s_OpenRoutes = new HashSet<string>
        {
            "/auth/authm/Register", "/auth/authm/Authenticate", "/auth/authm/FixSession", "/auth/authm/CommitSession",
            "/bw/machine/GetLicenseInfo", "/options/ServerTime", "/client/version.txt",
        };

        /// <summary>
        /// The one call on plain HTTP (port 80): the vendor's site.
        /// </summary>
        static readonly Dictionary<string, Func<Call, object>> s_PlainRoutes = new Dictionary<string, Func<Call, object>>
        {
            { "/client/version.txt", ClientVersionFile },
        };

        #region State

        static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// A ticket that the client sends is a folder name, so only ids of this server are taken.
        /// </summary>
        static bool IsId(string id)
        {
            return id != null && Regex.IsMatch(id, "^[0-9a-f]{32}$");
        }

        static T Load<T>(string path) where T : new()
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : new T();
        }

        static void Save(string path, object state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
        }

        static string BackupFile(Call c, string ticket)
        {
            return Path.Combine(c.MachineDir, "backups", ticket, "backup.json");
        }

        /// <summary>
        /// Runs work on the caller's machine state under the lock and saves the state afterwards.
        /// </summary>
        static object WithMachine(Call c, Func<MachineState, object> work)
        {
            lock (s_Lock)
            {
                string path = Path.Combine(c.MachineDir, "machine.json");
                MachineState machine = Load<MachineState>(path);
                object reply = work(machine);
                Save(path, machine);
                return reply;
            }
        }

        /// <summary>
        /// Runs work on a backup of the caller under the lock and saves it afterwards; an unknown
        /// ticket answers NO_BACKUP_FOUND.
        /// </summary>
        static object WithBackup(Call c, MachineState machine, string ticket, Func<BackupState, object> work)
        {
            string path = IsId(ticket) ? BackupFile(c, ticket) : null;
            if (path == null || !File.Exists(path))
                return Fail(ErrorCodes.NO_BACKUP_FOUND, "No backup {0}", ticket);
            BackupState backup = Load<BackupState>(path);
            object reply = work(backup);
            Save(path, backup);
            return reply;
        }

        /// <summary>
        /// Runs work on a sub-session of the caller; an unknown ticket answers NO_BACKUPSUB_FOUND.
        /// </summary>
        static object WithSubSession(Call c, string subTicket, Func<BackupState, SubSessionState, object> work)
        {
            return WithMachine(c, machine =>
            {
                string ticket;
                if (subTicket == null || !machine.SubSessions.TryGetValue(subTicket, out ticket))
                    return Fail(ErrorCodes.NO_BACKUPSUB_FOUND, "No sub-session {0}", subTicket);
                return WithBackup(c, machine, ticket, backup => work(backup, backup.SubSessions[subTicket]));
            });
        }

        #endregion State

        #region Auth server

        /// <summary>
        /// Issues a new machine id, machine token and session keys for the registration.
        /// </summary>
        static object Register(Call c)
        {
            var req = c.Body<MachineRegistrationReq>();
            var resp = Ok(new MachineRegistrationResp
            {
                MachineId = NewId(),
                MachineToken = NewId(),
                SessionKey = NewId(),
                SessionKey2 = NewId(),
            });
            lock (s_Lock)
            {
                Save(Path.Combine(Data, "registered", resp.MachineId + ".json"), new { Request = req, Issued = resp });
            }
            return resp;
        }

        /// <summary>
        /// The licence check: every machine's licence has expired.
        /// </summary>
        static object RefuseLicence(Call c)
        {
            return Fail(ErrorCodes.ExpiredLicense, "The licence has expired");
        }

        static object ServerTime(Call c)
        {
            return Ok(new ServerTimeResp { ServerTime = DateTimeOffset.UtcNow.ToString("o") });
        }

        static object BackupServers(Call c)
        {
            return Ok(new BackupServerResp
            {
                Servers = new List<BackupServer>
                {
                    new BackupServer { Fqdn = UploadServer, Ip = "127.0.0.1", DayPriority = 100, NightPriority = 100 },
                },
                Time = new ServerTimes { Day = DayStart, Night = NightStart },
            });
        }

        #endregion Auth server

        #region Vendor site

        /// <summary>
        /// The newest client version, as the vendor's site publishes it: the text of
        /// client/version.txt in the data folder, written by whoever runs the stand-in; 404 without it.
        /// </summary>
        static object ClientVersionFile(Call c)
        {
            string path = Path.Combine(Data, "client", "version.txt");
            if (File.Exists(path))
                return new FileReply { Path = path };
            c.Status = 404;
            return Fail(ErrorCodes.API_ERROR, "No {0}", path);
        }

        #endregion Vendor site

        #region Machine status and settings

        static object SetClientVersion(Call c)
        {
            var req = c.Body<ClientVersionReq>();
            return WithMachine(c, machine =>
            {
                machine.ClientVersion = req.ClientVersion;
                return Ok();
            });
        }

        /// <summary>
        /// Records the status and answers with the time of the stored settings (null when there are
        /// none) and the queued portal commands, oldest first.
        /// </summary>
        static object ReportOnline(Call c)
        {
            var req = c.Body<StatusReportReq>();
            return WithMachine(c, machine =>
            {
                machine.LastStatus = req;
                machine.LastSeen = DateTimeOffset.UtcNow.ToString("o");
                return Ok(new StatusReportResp
                {
                    Settings = new SettingsResp { SettingsTime = machine.SettingsTime },
                    Commands = machine.Commands.ToList(),
                });
            });
        }

        static object CommandExecuted(Call c)
        {
            var req = c.Body<PortalCommand>();
            return WithMachine(c, machine =>
            {
                if (machine.Commands.RemoveAll(x => x.Id == req.Id) == 0)
                    return Fail(ErrorCodes.COMMAND_NOT_FOUND, "No command {0}", req.Id);
                return Ok();
            });
        }

        /// <summary>
        /// What the user portal does: queues Start, Pause, Resume or Abort for the machine.
        /// </summary>
        static object AddCommand(Call c)
        {
            var req = c.Body<PortalCommand>();
            if (!new[] { "Start", "Pause", "Resume", "Abort" }.Contains(req.Command))
                return Fail(ErrorCodes.InvalidParameters, "Unknown command {0}", req.Command);
            return WithMachine(c, machine =>
            {
                req.Id = ++machine.LastCommandId;
                machine.Commands.Add(req);
                return Ok();
            });
        }

        /// <summary>
        /// Stores the settings; their time is the time they arrived.
        /// </summary>
        static object UpdateMachineSettings(Call c)
        {
            var settings = c.Body<ClientSettings>();
            return WithMachine(c, machine =>
            {
                machine.Settings = settings;
                machine.SettingsTime = DateTimeOffset.UtcNow.ToString("o");
                return Ok();
            });
        }

        static object GetMachineSettings(Call c)
        {
            return WithMachine(c, machine => Ok(new ServerSettingsResp { Settings = machine.Settings }));
        }

        static object GetBlockSize(Call c)
        {
            return WithMachine(c, machine => Ok(new BlockSizeResp { BlockSize = machine.BlockSize }));
        }

        static object SetBlockSize(Call c)
        {
            var req = c.Body<BlockSizeReq>();
            if (req.BlockSize <= 0)
                return Fail(ErrorCodes.InvalidParameters, "Block size {0}", req.BlockSize);
            return WithMachine(c, machine =>
            {
                machine.BlockSize = req.BlockSize;
                return Ok();
            });
        }

        #endregion Machine status and settings

        #region Backup sessions

        /// <summary>
        /// Opens a backup; while another one of the machine is open, answers BACKUP_IN_PROGRESS with
        /// its ticket instead.
        /// </summary>
        static object StartBackup(Call c)
        {
            var req = c.Body<StartBackupReq>();
            return WithMachine(c, machine =>
            {
                if (machine.OpenBackup != null)
                {
                    var busy = Fail(new StartBackupResp(), ErrorCodes.BACKUP_IN_PROGRESS, "Backup {0} is in progress", machine.OpenBackup);
                    busy.BackupTicket = machine.OpenBackup;
                    return busy;
                }
                var backup = new BackupState { BackupTicket = NewId(), Start = req, StartTime = Now() };
                Save(BackupFile(c, backup.BackupTicket), backup);
                machine.OpenBackup = backup.BackupTicket;
                return Ok(new StartBackupResp { BackupTicket = backup.BackupTicket, StartTime = backup.StartTime });
            });
        }

        static object ResumeBackup(Call c)
        {
            var req = c.Body<ResumeBackupReq>();
            return WithMachine(c, machine =>
            {
                if (req.BackupTicket == null || req.BackupTicket != machine.OpenBackup)
                    return Fail(ErrorCodes.NO_BACKUP_FOUND, "Backup {0} is not in progress", req.BackupTicket);
                return Ok();
            });
        }

        /// <summary>
        /// Closes the backup with its totals; ending an ended backup again is Ok. The archives may
        /// still arrive after it.
        /// </summary>
        static object EndBackup(Call c)
        {
            var req = c.Body<EndBackupReq>();
            return WithMachine(c, machine => WithBackup(c, machine, req.BackupTicket, backup =>
            {
                if (backup.End == null)
                {
                    backup.End = req;
                    backup.EndTime = Now();
                }
                if (machine.OpenBackup == backup.BackupTicket)
                    machine.OpenBackup = null;
                return Ok();
            }));
        }

        static object StartSubSession(Call c)
        {
            var req = c.Body<StartSubSessionReq>();
            return WithMachine(c, machine => WithBackup(c, machine, req.BackupTicket, backup =>
            {
                if (backup.End != null)
                    return Fail(new StartSubSessionResp(), ErrorCodes.NO_BACKUP_FOUND, "Backup {0} has ended", backup.BackupTicket);
                string subTicket = NewId();
                backup.SubSessions[subTicket] = new SubSessionState { Start = req };
                machine.SubSessions[subTicket] = backup.BackupTicket;
                return Ok(new StartSubSessionResp { SubTicket = subTicket });
            }));
        }

        /// <summary>
        /// The engine's CompleteSubSession: no more archives are staged for it.
        /// </summary>
        static object EndSubSession(Call c)
        {
            var req = c.Body<EndSubSessionReq>();
            return WithSubSession(c, req.SubTicket, (backup, sub) =>
            {
                sub.End = req;
                return Ok();
            });
        }

        /// <summary>
        /// The service's end of the uploads: Ok once the archives here are as many as the engine
        /// staged.
        /// </summary>
        static object DoneSubSession(Call c)
        {
            var req = c.Body<EndSubSessionReq>();
            return WithSubSession(c, req.SubTicket, (backup, sub) =>
            {
                if (sub.End == null)
                    return Fail(ErrorCodes.SYNC_STATUS_NOT_ALLOWED_HERE, "Sub-session {0} is not complete", req.SubTicket);
                string dir = Path.Combine(c.MachineDir, "backups", backup.BackupTicket, req.SubTicket);
                int received = Directory.Exists(dir) ? Directory.GetFiles(dir).Count(f => !Path.GetFileName(f).StartsWith(".")) : 0;
                if (received != sub.End.NumTBAs)
                    return Fail(ErrorCodes.NUMTBAS_RECEIVEDTBAS_NOT_MATCHED, "Received {0} of {1} archives", received, sub.End.NumTBAs);
                sub.Done = true;
                return Ok();
            });
        }

        /// <summary>
        /// Stores an archive of a sub-session (query ID_BACKUPSUB, multipart part "tba").
        /// </summary>
        static object UploadTBA(Call c)
        {
            string subTicket = c.Request.QueryString["ID_BACKUPSUB"];
            string dir = null;
            object reply = WithSubSession(c, subTicket, (backup, sub) =>
            {
                dir = Path.Combine(c.MachineDir, "backups", backup.BackupTicket, subTicket);
                return Ok();
            });
            if (dir == null)
                return reply;
            SavePart(c, dir, "");
            return Ok();
        }

        /// <summary>
        /// Stores the snapshot of a backup (query BackupTicket, multipart part "snapshot").
        /// </summary>
        static object SaveSnapshot(Call c)
        {
            string ticket = c.Request.QueryString["BackupTicket"];
            string dir = null;
            object reply = WithMachine(c, machine => WithBackup(c, machine, ticket, backup =>
            {
                dir = Path.Combine(c.MachineDir, "backups", backup.BackupTicket, "snapshot");
                return Ok();
            }));
            if (dir == null)
                return reply;
            SavePart(c, dir, "");
            return Ok();
        }

        /// <summary>
        /// Stores a log (query Kind, multipart part "log").
        /// </summary>
        static object SaveDebugLog(Call c)
        {
            string kind = Regex.Replace(c.Request.QueryString["Kind"] ?? "", "[^A-Za-z0-9 ]", "");
            SavePart(c, Path.Combine(c.MachineDir, "logs"), string.Format("{0:yyyyMMddHHmmss} {1} ", DateTime.UtcNow, kind));
            return Ok();
        }

        #endregion Backup sessions
    }
}
