using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Telmetra.Data.WebApi
{
    /// <summary>
    /// The machine's calls to the Bw server with its token: status, settings and licence for the
    /// service, and the backup session calls and snapshot upload for the engine. A renewed token
    /// is applied with SetToken. None of the calls throws: failures come back as an error response.
    /// </summary>
    public class BwMachineClient : ApiClientBase
    {
        /// <summary>
        /// Bytes read from the snapshot file per write to the request stream.
        /// </summary>
        const int SnapshotBlockSize = 0x20000;

        public BwMachineClient(string token)
            : base(BaseAddresses.Bw.Server, token, false)
        {
        }

        /// <summary>
        /// Body of the calls that carry no data.
        /// </summary>
        private static GenericResponse NoData()
        {
            return new GenericResponse { Status = "Ok", Error = ErrorCodes.SUCCESS };
        }

        public GenericResponse UpdateClientVersion()
        {
            var req = new ClientVersionReq { ClientVersion = typeof(BwMachineClient).Assembly.GetName().Version.ToString() };
            return ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.SetClientVersion, req);
        }

        public StatusReportResp ReportStatus(StatusReportReq req)
        {
            return ExecuteJsonRequest<StatusReportResp>(BaseAddresses.Bw.ReportOnline, req);
        }

        /// <summary>
        /// Takes a portal command off the server's queue.
        /// </summary>
        public GenericResponse CommandExecuted(Int64 id)
        {
            return ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.CommandExecuted, new PortalCommand { Id = id });
        }

        public GenericResponse SaveSettings(ClientSettings settings)
        {
            return ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.SaveSettings, settings);
        }

        /// <summary>
        /// Settings is null when the server holds none for this machine.
        /// </summary>
        public ServerSettingsResp GetMachineSettings()
        {
            return ExecuteJsonRequest<ServerSettingsResp>(BaseAddresses.Bw.GetMachineSettings, NoData());
        }

        public LicenseInfoResp GetLicenseInfo()
        {
            return ExecuteJsonRequest<LicenseInfoResp>(BaseAddresses.Bw.GetLicenseInfo, NoData());
        }

        /// <summary>
        /// While a backup of this machine is still open on the server, the answer is
        /// BACKUP_IN_PROGRESS with that backup's ticket, which ResumeBackup then takes up.
        /// </summary>
        public StartBackupResp StartBackup(StartBackupReq req)
        {
            return ExecuteJsonRequest<StartBackupResp>(BaseAddresses.Bw.StartBackup, req);
        }

        public GenericResponse ResumeBackup(string ticket)
        {
            return ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.ResumeBackup, new ResumeBackupReq { BackupTicket = ticket });
        }

        public GenericResponse EndBackup(EndBackupReq req)
        {
            return ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.EndBackup, req);
        }

        /// <summary>
        /// BlockSize is 0 while the server holds none for this machine.
        /// </summary>
        public BlockSizeResp GetBlockSize()
        {
            return ExecuteJsonRequest<BlockSizeResp>(BaseAddresses.Bw.GetBlockSize, NoData());
        }

        public GenericResponse SetBlockSize(int blockSize)
        {
            return ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.SetBlockSize, new BlockSizeReq { BlockSize = blockSize });
        }

        /// <summary>
        /// Uploads the snapshot of the backup as one multipart/form-data part named "snapshot",
        /// with the ticket as the BackupTicket query parameter. The bytes sent so far go to
        /// progress after every block. Returns 0 when the server answers Ok, -1 otherwise.
        /// </summary>
        public int SendSnapshot(string file, string ticket, ISnapshotProg progress)
        {
            GenericResponse resp;
            try
            {
                string address = String.Format("{0}?BackupTicket={1}", BaseAddresses.Bw.SaveSnapshot, Uri.EscapeDataString(ticket));
                using (var content = new MultipartFormDataContent(String.Format("imwc{0}", DateTime.Now.Ticks.ToString("x"))))
                {
                    var fileContent = new ProgressFileContent(file, progress);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(fileContent, "snapshot", Path.GetFileName(file));
                    resp = ExecuteRequest<GenericResponse>(address, content);
                }
            }
            catch (Exception e)
            {
                // The file could not be opened, or there is no ticket.
                resp = new GenericResponse { Status = "Error", Error = ErrorCodes.SYSTEM_EXCEPTION, ErrorMessage = $"{e}" };
            }
            Logging.Debug("SendSnapshot {0}: {1}, {2}, {3}", file, resp.Status, resp.Error, resp.ErrorMessage);
            return (resp.Status == "Ok") ? 0 : -1;
        }

        /// <summary>
        /// A file sent in blocks, reporting the bytes written after each block. The file is opened
        /// at once, so a missing file throws from the constructor.
        /// </summary>
        private class ProgressFileContent : HttpContent
        {
            private FileStream m_File;
            private ISnapshotProg m_Progress;

            public ProgressFileContent(string file, ISnapshotProg progress)
            {
                m_File = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                m_Progress = progress;
            }

            protected override bool TryComputeLength(out long length)
            {
                length = m_File.Length;
                return true;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] buffer = new byte[SnapshotBlockSize];
                long sent = 0;
                int nBytes;
                m_File.Position = 0;
                while ((nBytes = await m_File.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, nBytes);
                    sent += nBytes;
                    m_Progress?.SnpProgUpdate((int)sent);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    m_File.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
