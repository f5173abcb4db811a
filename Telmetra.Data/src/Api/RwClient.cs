/*
 * Talks to the server at Addresses.Rw.Server: it lists machines, lists a machine's snapshots,
 * starts a session and downloads a snapshot database to a local file. The JSON calls go through
 * the base class's ExecuteJsonRequestAsync or ExecuteJsonRequest, which use m_AuthToken. The
 * download needs its own HttpClient, built with decompression and a ProgressMessageHandler. Its
 * receive progress is passed on through OnDownloadProgress.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Handlers;

namespace Telmetra.Data.Api
{
    public class RwClient : ApiClientBase
    {
        /// <summary>
        /// Raised only while GetSnapshotDb streams the file, with total bytes, bytes received so
        /// far and the percentage.
        /// </summary>
        public event DownloadProgressDelegate OnDownloadProgress;

        public RwClient(string token)
            : base(Addresses.Rw.Server, token, false) { }

        /// <summary>
        /// The request body is a GenericResponse set to a success code and "Ok" status, and no
        /// machine id is sent.
        /// </summary>
        public async Task<MachineListResp> GetMachines() {
            GenericResponse greq = new GenericResponse();
            greq.Error = ErrorCode.SUCCESS;
            greq.Status = "Ok";
            return await ExecuteJsonRequestAsync<MachineListResp>(Addresses.Rw.GetMachines, greq);
        }

        public async Task<BackupSessionsResp> GetSnapshots(string machineId) {
            GetSnapshotsReq greq = new GetSnapshotsReq();
            greq.ID_MAC = machineId;
            return await ExecuteJsonRequestAsync<BackupSessionsResp>(Addresses.Rw.GetSnapshots, greq);
        }

        /// <summary>
        /// Runs three steps in order: ask GetSnapshotDb for a file name, stream /snpdb/{FileName}
        /// into filePathName, then send the response back to RemoveSnapshotDb. A non-"Ok" status or
        /// a failing HTTP status throws, and the steps after it do not run.
        /// </summary>
        public async Task GetSnapshotDb(string machineId, string backupid, string filePathName) {
            GetSnapshotReq req = new GetSnapshotReq();
            req.ID_BACKUP = backupid;
            req.ID_MAC = machineId;
            GetSnapshotResp resp = await ExecuteJsonRequestAsync<GetSnapshotResp>(Addresses.Rw.GetSnapshotDb, req);
            if (resp.Status != "Ok")
                throw new Exception(string.Format("Error {0}\n{1}", resp.Error, resp.ErrorMessage));

            // Decompression is switched on only when the handler reports that it supports it.
            HttpClientHandler handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            var progHandler = new ProgressMessageHandler();
            progHandler.HttpReceiveProgress += hProg_HttpReceiveProgress;
            // progHandler wraps handler, so it sees the body bytes as they are read and raises
            // HttpReceiveProgress.
            using (HttpClient httpClient = HttpClientFactory.Create(
                handler, progHandler)) {

                httpClient.BaseAddress = new Uri(Addresses.Rw.Server);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", m_AuthToken);

                // FileMode.Create overwrites any existing file, and the stream opens for async
                // writes with a 16384-byte buffer.
                using (var fileStream = new FileStream(filePathName,
                    FileMode.Create, FileAccess.Write, FileShare.None, 16384, true)) {
                    string url = string.Format("/snpdb/{0}", resp.FileName);
                    // ResponseHeadersRead makes the call return once the headers arrive, so the
                    // body is copied to disk as it comes in and is not buffered whole.
                    using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                        response.EnsureSuccessStatusCode();
                        using (Stream streamToBeReadFrom = await response.Content.ReadAsStreamAsync()) {
                            await streamToBeReadFrom.CopyToAsync(fileStream);
                        }
                    }
                }
            }

            // The request body is the response from the first call, which carries the FileName
            // that was just downloaded.
            GenericResponse gres = await ExecuteJsonRequestAsync<GenericResponse>(Addresses.Rw.RemoveSnapshotDb, resp);
            if(gres.Status != "Ok")
                throw new Exception(string.Format("Error {0}\n{1}", gres.Error, gres.ErrorMessage));
        }


        /// <summary>
        /// Blocks until the reply arrives, unlike the other calls.
        /// </summary>
        public SessionStartResp StartSession(string machineId, string backupid) {
            SessionStartReq req = new SessionStartReq();
            req.ID_BACKUP = backupid;
            req.ID_MAC = machineId;
            return ExecuteJsonRequest<SessionStartResp>(Addresses.Rw.StartSession, req);
        }



        private void hProg_HttpReceiveProgress(Object sender, HttpProgressEventArgs e) {
            if (OnDownloadProgress != null)
                OnDownloadProgress(e.TotalBytes, e.BytesTransferred, e.ProgressPercentage);
        }

    }
}
