/*
 * Downloads restore file parts over HTTP on a background worker thread, taking work from a
 * RestoreDb and updating part and file states as downloads finish. The worker loop polls for a
 * part, downloads it with up to five attempts, posts a delete request for it, and, when the part
 * arrived intact, checks whether its whole file is now complete. A progress handler writes
 * received byte counts into the part being downloaded, shared with the worker through the
 * CurrentPart field. StartDownload must run before StopDownload, which cancels the worker and then
 * joins it.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Net;
using System.Net.Http.Handlers;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Web;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using Newtonsoft.Json;
using System.Linq;

namespace Telmetra.Data.WebApi
{
    public class PartDownloader
    {
        /// <summary>
        /// Sent unchanged as the Authorization header value on every request.
        /// </summary>
        string m_AuthToken;
        string SessionId;
        int StoreId;
        HttpClient m_HttpClient;
        RestoreDb m_RestoreDb;
        Thread ThreadHandle;
        /// <summary>
        /// Its token goes to the worker thread, which checks it only when no part is waiting, so
        /// queued parts are drained before the thread exits.
        /// </summary>
        CancellationTokenSource ThreadStopSource;
        /// <summary>
        /// Written by the worker thread and read by the progress callback; null while idle, so
        /// progress events outside a download are ignored.
        /// </summary>
        FilePart CurrentPart;
        Logging m_RestoreLog;

        public PartDownloader(string authToken, string sessionId, int storeId, RestoreDb restoreDb, Logging logger)
        {
            m_AuthToken = authToken;
            SessionId = sessionId;
            StoreId = storeId;
            m_RestoreDb = restoreDb;
            m_RestoreLog = logger;
            ThreadStopSource = new CancellationTokenSource();

            var handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            // Wraps the inner handler so each response body read raises HttpReceiveProgress with
            // cumulative byte counts.
            var progressHandler = new ProgressMessageHandler();
            progressHandler.HttpReceiveProgress += PartDownloader_HttpReceiveProgress;

            m_HttpClient = HttpClientFactory.Create(handler, progressHandler);
            m_HttpClient.BaseAddress = new Uri(BaseAddresses.Rw.Server);
            // TryAddWithoutValidation passes the token as-is, without the header parser checking
            // for a scheme.
            m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", m_AuthToken);
        }

        private void PartDownloader_HttpReceiveProgress(object sender, HttpProgressEventArgs e)
        {
            if (CurrentPart != null)
            {
                // BytesTransferred is cumulative for the current response, so this overwrites
                // rather than adds.
                CurrentPart.BytesReceived = e.BytesTransferred;
            }
        }

        public void StartDownload(int idx)
        {
            ThreadHandle = new Thread(DownloadThread);
            // idx is used only to name the thread.
            ThreadHandle.Name = string.Format("Downloader-{0}", idx);
            // A background thread does not keep the process alive on exit.
            ThreadHandle.IsBackground = true;
            ThreadHandle.Start(ThreadStopSource.Token);
        }

        public void StopDownload()
        {
            ThreadStopSource.Cancel();
            // Blocks until the worker finds the queue empty after cancellation.
            ThreadHandle.Join();
        }

        void DownloadThread(object obj)
        {
            var cancellationToken = (CancellationToken)obj;
            while(true)
            {
                var part = m_RestoreDb.GetPartToDownload();
                // Assigned before the null check, so CurrentPart is cleared whenever the queue is
                // empty.
                CurrentPart = part;
                if (part == null)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // Polls the database every 200 ms while idle.
                    Thread.Sleep(200);
                    continue;
                }

                DownloadPart(part);
                CurrentPart = null;
                // The delete request runs alongside the file-state bookkeeping below and is waited
                // on before the next part is taken; it is sent whether the part ended Received or
                // Faulty.
                var deleteTask = DeleteFilePartAsync(part.Id);

                if (part.State == ItemState.Received)
                {
                    try
                    {
                        // Forces the count to the full size, since the last progress event may not
                        // report it.
                        part.BytesReceived = part.Size;
                        var fileObj = m_RestoreDb.GetFileByHash(part.Hash);
                        if (fileObj != null)
                        {
                            // A part as large as its file means a one-part file, so it is complete
                            // at once; otherwise, for example, a 300-byte file in three 100-byte
                            // parts becomes Received only when RestoreDb reports 300 bytes
                            // received for the hash.
                            if (part.Size == fileObj.Size)
                            {
                                fileObj.State = ItemState.Received;
                            }
                            else
                            {
                                var receivedSum = m_RestoreDb.GetFileReceivedSize(fileObj.Hash);
                                if (fileObj.Size == receivedSum)
                                {
                                    fileObj.State = ItemState.Received;
                                }
                            }
                        }
                        else
                        {
                            m_RestoreLog.LogError("A file not found for part {0} with hash {1}", part.Id, part.Hash);
                        }
                    }
                    catch (Exception)
                    {

                    }                    
                }
                // Keeps at most one delete outstanding per worker; request failures come back
                // inside the GenericResponse rather than as exceptions.
                deleteTask.Wait();
            }            
        }

        /// <summary>
        /// Ends with State Received, or Faulty after five failures; a size mismatch counts as a
        /// failure and the next try runs.
        /// </summary>
        public void DownloadPart(FilePart part)
        {
            part.State = ItemState.Receiving;
            for (int i=0; i<5; i++)
            {
                try
                {
                    var task = DownloadPartAsync(part);
                    task.Wait();
                    var fi = new FileInfo(part.DownloadName);
                    if (fi.Length != part.Size)
                    {
                        m_RestoreLog.LogWarn("file part expected size {0} and received size {1} mismatch", part.Size, fi.Length);
                        fi.Delete();
                        // After a mismatch the state stays None through the following attempts
                        // until one succeeds or the fifth fails.
                        part.State = ItemState.None;
                        throw new InvalidDataException("file part size mismatch");
                    }
                    else
                    {
                        part.State = ItemState.Received;
                    }
                }
                catch(Exception ex)
                {
                    m_RestoreLog.LogWarn("while downloading file part {0}", ex);
                    // Exceptions and size mismatches count toward faulty; on the fifth failure every
                    // file sharing the hash is marked faulty too.
                    if (i == 4)
                    {
                        part.State = ItemState.Faulty;
                        m_RestoreLog.LogWarn("File part marked faulty after {0} tries", i+1);
                        var filesAffected = m_RestoreDb.GetFilesWithHash(part.Hash);
                        foreach (var file in filesAffected)
                        {
                            file.State = ItemState.Faulty;
                            m_RestoreLog.LogError("Affected file {0}\\{1}", file.FilePath, file.Name);
                        }
                    }
                    continue;
                }
                // Reached only on success; the catch path continues to the next attempt.
                break;
            }
        }

        public async Task DownloadPartAsync(FilePart part)
        {
            // For session "s1", hash "ab" and part 3 this requests "/asm/s1/ab_3.db" relative to
            // the base address.
            var serverPath = string.Format("/asm/{0}/{1}_{2}.db", SessionId, part.Hash, part.Part);
            // FileMode.Create truncates any partial file left by an earlier attempt; the stream is
            // opened for async I/O with a 16 KB buffer.
            using (var dstFileStream = new FileStream(part.DownloadName, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, true))
            {
                // ResponseHeadersRead returns once headers arrive, so the body streams into the
                // file instead of being buffered in memory first.
                using (var response = await m_HttpClient.GetAsync(serverPath, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        await responseStream.CopyToAsync(dstFileStream);                        
                    }
                }
            }
        }

        /// <summary>
        /// On any failure it returns a new T with Error, Status and ErrorMessage filled in instead
        /// of throwing; this path needs T to have a public parameterless constructor and to be a
        /// GenericResponse.
        /// </summary>
        public async Task<T> ExecuteJsonRequestAsync<T>(string address, object data)
        {
            try
            {
                var resp = await m_HttpClient.PostAsJsonAsync(address, data);
                resp.EnsureSuccessStatusCode();
                var result = await resp.Content.ReadAsAsync<T>();
                return result;
            }
            catch (Exception ex)
            {
                var result = (T)Activator.CreateInstance(typeof(T));
                var resultT = result as GenericResponse;
                resultT.Error = ErrorCodes.SYSTEM_EXCEPTION;
                resultT.Status = "Error";
                resultT.ErrorMessage = string.Format("{0}", ex);
                return result;
            }
        }

        public async Task<GenericResponse> DeleteFilePartAsync(long partId)
        {
            var reqObj = new DeletePartReq();
            reqObj.Id = partId;
            // The server identifies the part by its id together with the session id, sent as
            // RestoreId.
            reqObj.RestoreId = SessionId;
            var respObj = await ExecuteJsonRequestAsync<GenericResponse>(BaseAddresses.Rw.DelFileData, reqObj);
            return respObj;
        }
    }
}
