/*
 * Defines the JSON request and response shapes of the recovery API, and PartDownloader, which runs
 * one background thread that takes file parts from RecoveryDb.SharedDb, streams each to disk over
 * its own HttpClient, checks the size with up to five tries, updates part and file states, and
 * asks the server to delete every part it processed. CurrentPart is shared between that thread and
 * the HTTP progress handler. StartDownload must be called before StopDownload, and the loop leaves
 * only when no part is pending and a stop has been requested.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Telmetra.Data.Api
{
    public class SessionStartReq
    {
        public string ID_MAC { get; set; }
        public string ID_BACKUP { get; set; }
    }

    public class SessionStartResp : GenericResponse
    {
        public string RecoveryId { get; set; }
        public string Token { get; set; }
        public string Session { get; set; }
        public int Store { get; set; }
    }

    public class CommandReq
    {
        public string Name { get; set; } // Command name
    }

    public class CommandResp : GenericResponse
    {
        public int CommandId { get; set; } // Command id
    }

    public class CommandStatusResp : GenericResponse 
    {
        public string CommandStatus { get; set; } // Command status
    }

    public class SecBlock
    {
        public string Hash { get; set; } // block hash
        public string Type { get; set; } // Type A/C
        public int Size { get; set; } // byte size of block
        public long Position { get; set; } // start position in sec/merged file
    }

    public class SecBlocksResp : GenericResponse
    {
        public System.Collections.Generic.List<SecBlock> Blocks { get; set; } 
    }

    public class RestoreFile
    {
        public string Hash { get; set; } // A container hash of the file
        public long Size { get; set; } // Backup file size
        public int? Template { get; set; } // Template id. Optional field. Don't use this field
        
        /// <summary>
        /// JsonIgnore keeps the binary hash out of the serialized body, so a posted list of these
        /// carries only Hash, Size and Template.
        /// </summary>
        [JsonIgnore]
        public byte[] BinHash { get; set; } // A container binary hash of the file, filled by our code
    }

    public class FilePart
    {
        /// <summary>
        /// This Id is what GetReadyFileParts collects to mark parts as fetched and what
        /// DeletePartReq sends back to remove a part.
        /// </summary>
        public long Id { get; set; } // Unique identifier of each part in a store
        public string Hash { get; set; } // the container hash of the file this part belongs to
        public int Part { get; set; } // serial number of this part
        public long Size { get; set; } // this part size in block and disk
        public long TotalSize { get; set; } // total file size

        public string Status { get; set; } // Status
    }

    public class FilePartResp : GenericResponse
    {
        public System.Collections.Generic.List<FilePart> PartList { get; set; }
    }

    public class DeletePartReq
    {
        public long Id { get; set; }
    }

    public class PartDownloader
    {
        private string m_AuthToken;
        private string SessionId;
        private int StoreId;
        private HttpClient m_HttpClient;
        private Thread ThreadHandle;
        private CancellationTokenSource ThreadStopSource;
        /// <summary>
        /// Written by the download thread and read by the progress handler, which runs on whatever
        /// thread the HTTP stack reports progress from.
        /// </summary>
        private Telmetra.Data.FilePart CurrentPart;
        private Logger m_RestoreLog;

        public PartDownloader(string authToken, string sessionId, int storeId, Logger logger)
        {
            m_AuthToken = authToken;
            SessionId = sessionId;
            StoreId = storeId;
            this.m_RestoreLog = logger;

            ThreadStopSource = new CancellationTokenSource();

            var httpClientHandler = new HttpClientHandler();
            // Decompression is enabled only where the handler supports it; otherwise the body
            // arrives as sent.
            if (httpClientHandler.SupportsAutomaticDecompression)
            {
                httpClientHandler.AutomaticDecompression = System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.GZip;
            }

            var httpProgrHandler = new System.Net.Http.Handlers.ProgressMessageHandler();
            httpProgrHandler.HttpReceiveProgress += PartDownloader_HttpReceiveProgress;
            // The progress handler wraps the decompressing handler, so every request through this
            // client raises receive progress, not just part downloads.
            this.m_HttpClient = HttpClientFactory.Create(httpClientHandler, httpProgrHandler);
            this.m_HttpClient.BaseAddress = new Uri(Addresses.Rw.Server);
            // Added without validation so the token string is sent verbatim, whatever its format.
            this.m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", this.m_AuthToken);
        }

        private void PartDownloader_HttpReceiveProgress(object sender, System.Net.Http.Handlers.HttpProgressEventArgs e)
        {
            // BytesTransferred is the running count for the current response; it is dropped when
            // no part is active, such as during the delete calls.
            if (CurrentPart != null)
                CurrentPart.BytesReceived = e.BytesTransferred;
        }

        public void StartDownload(int idx)
        {
            ThreadHandle = new Thread(DownloadThread);
            ThreadHandle.Name = string.Format("Downloader-{0}", idx);
            // A background thread does not keep the process alive on exit; idx only affects the
            // thread name.
            ThreadHandle.IsBackground = true;
            ThreadHandle.Start(ThreadStopSource.Token);
        }

        public void StopDownload()
        {
            ThreadStopSource.Cancel();
            // Blocks until the loop ends, which happens only once NextPartToDownload returns null,
            // so a stop waits for the current part and any part still handed out.
            ThreadHandle.Join();
        }

        private void DownloadThread(object obj)
        {
            var token = (CancellationToken)obj;
            while (true)
            {
                var part = RecoveryDb.SharedDb.NextPartToDownload;
                CurrentPart = part;
                if (part == null)
                {
                    /// No file part to download, wait for a while
                    if (token.IsCancellationRequested)
                        break;

                    // Polls for new parts every 500 ms while idle.
                    Thread.Sleep(5*100);
                    continue;
                }

                DownloadPart(part);
                CurrentPart = null;

                /// Delete the file part from server
                var deleteTask = this.DeleteFilePartAsync(part.Id);

                if (part.State == ItemState.Received)
                {
                    try
                    {
                        // Forces progress to show the full part, since the handler count may not
                        // end exactly at Size.
                        part.BytesReceived = part.Size;

                        var rfi = RecoveryDb.SharedDb.GetFileByHash(part.FileHash);
                        if (rfi != null)
                        {
                            long total = rfi.ReceivedSize;
                            // A part as large as the whole file (Size 1000 of 1000) completes it
                            // at once; otherwise the file completes when its received total, e.g.
                            // 600 + 400 = 1000, matches its size.
                            if (part.Size == rfi.Size)
                                rfi.State = ItemState.Received;
                            else if (rfi.Size == total)
                                rfi.State = ItemState.Received;
                        }
                        else
                        {
                            this.m_RestoreLog.Error("A file not found for part {0} with hash {1}",
                                part.Id, part.FileHash);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Waiting here keeps at most one delete in flight per downloader; its response is
                // not checked.
                deleteTask.Wait();
            }
        }

        public void DownloadPart(Telmetra.Data.FilePart part) 
        {
            // The file record may be absent; then only the part state changes.
            var rfi = RecoveryDb.SharedDb.GetFileByHash(part.FileHash);
            part.State = ItemState.Receiving;

            if (rfi != null)
                rfi.State = ItemState.Receiving;

            // Up to five attempts; an exception or a size mismatch triggers another try.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // Wait rethrows a failed download wrapped in an AggregateException, which the
                    // catch below treats as a failed try.
                    var downloadTask = DownloadPartAsync(part);
                    downloadTask.Wait();

                    // The on-disk length is compared with the expected part size to catch
                    // truncated or over-long bodies.
                    FileInfo fi = new FileInfo(part.DownloadName);
                    // On a size mismatch the partial file is removed, both states are reset to
                    // None, and the mismatch counts as a failed try.
                    if (fi.Length != part.Size)
                    {
                        m_RestoreLog.Warn("file part expected size {0} and received size {1} mismatch",
                            part.Size, fi.Length);
                        fi.Delete();
                        if (rfi != null)
                            rfi.State = ItemState.None;
                        part.State = ItemState.None;
                        throw new InvalidDataException("file part size mismatch");
                    }
                    else
                    {
                        part.State = ItemState.Received;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    m_RestoreLog.Warn("while downloading file part {0}", ex);
                    // Tries follow each other with no delay; only the fifth failure marks the part
                    // and its file Faulty, which fails the whole file.
                    if (i == 4) // last try
                    {
                        part.State = ItemState.Faulty; // single file part was faulty! This file download must fail
                        if (rfi != null)
                            rfi.State = ItemState.Faulty;

                        m_RestoreLog.Warn("File part marked faulty after {0} tries", i + 1);
                    }
                }
            }
        }

        public async Task DownloadPartAsync(Telmetra.Data.FilePart part)
        {
            // The path is built from the session, the file hash and the part number, e.g.
            // /asm/S/H_3.db.
            string remoteFile = string.Format("/asm/{0}/{1}_{2}.db", SessionId, part.FileHash, part.PartNumber);
            // FileMode.Create truncates what an earlier try left, and the async flag lets
            // CopyToAsync use overlapped writes.
            using (FileStream outFile = new FileStream(part.DownloadName, FileMode.Create, FileAccess.Write, FileShare.None, 16384, true))
            using (HttpResponseMessage resp = await m_HttpClient.GetAsync(remoteFile, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();

                using (Stream inStream = await resp.Content.ReadAsStreamAsync())
                {
                    await inStream.CopyToAsync(outFile);
                }
            }
        }

        public async Task DownloadPartAsync(long partId, string fileName)
        {
            // Fetches a part by its server id through the GetFileData query rather than by hash
            // and part number.
            var remoteFile = string.Format("{0}?Id={1}", Addresses.Rw.GetFileData, partId);

            using (var outFile = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 16384, true))
            using (var resp = await m_HttpClient.GetAsync(remoteFile, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();

                using (Stream inStream = await resp.Content.ReadAsStreamAsync())
                {
                    await inStream.CopyToAsync(outFile);
                }
            }
        }

        /// <summary>
        /// Posts data as JSON and reads a T back; any failure, including a non-success status,
        /// returns a fresh T with Error SYSTEM_EXCEPTION instead of throwing.
        /// </summary>
        public async Task<T> ExecuteJsonRequestAsync<T>(string address, object data)
        {
            try
            {
                HttpResponseMessage resp = await m_HttpClient.PostAsJsonAsync(address, data);
                // this ensure used instead of CheckResponse because we may send files and would like to save memory
                // by unforced verification
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsAsync<T>();
            }
            catch (Exception ex)
            {
                // T needs a parameterless constructor and must derive from GenericResponse for the
                // error fields to be set.
                T r = (T)Activator.CreateInstance(typeof(T));
                var resp = r as GenericResponse;
                resp.Error = ErrorCode.SYSTEM_EXCEPTION;
                resp.Status = "Error";
                resp.ErrorMessage = string.Format("{0}", ex);
                return r;
            }
        }

        /// <summary>
        /// Wraps the delete call; the catch yields an UNKNOWN error, while a failed request itself
        /// comes back from ExecuteJsonRequestAsync as SYSTEM_EXCEPTION.
        /// </summary>
        public async Task<GenericResponse> DeleteFilePartAsync(long partId)
        {
            try
            {
                var req = new DeletePartReq();
                req.Id = partId;
                var resp = await ExecuteJsonRequestAsync<GenericResponse>(Addresses.Rw.DelFileData, req);
                return resp;
            }
            catch (Exception ex)
            {
                return new GenericResponse
                {
                    Status = "Error",
                    ErrorMessage = ex.Message,
                    Error = ErrorCode.UNKNOWN
                };
            }

        }
    }
}
