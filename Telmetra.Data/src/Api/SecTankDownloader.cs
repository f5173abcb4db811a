/*
 * Downloads a recovery's sec.db from the Rw server into a local file and reports progress through
 * OnDownloadProgress. The constructor builds one HttpClient with decompression, a progress
 * handler, the base address and the Authorization header, and each download on the instance reuses
 * it. DownloadTank blocks while the async copy runs.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Net.Http.Handlers;
using System.Threading.Tasks;

namespace Telmetra.Data.Api
{
    public class SecTankDownloader
    {
        /// <summary>
        /// Shared by every DownloadTank call on this instance, so its headers and base address are
        /// set only once.
        /// </summary>
        private HttpClient m_HttpClient;
        private string m_AuthToken;

        public event DownloadProgressDelegate OnDownloadProgress;

        public SecTankDownloader(string authToken) {
            m_AuthToken = authToken;
            HttpClientHandler handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            var progHandler = new ProgressMessageHandler();
            progHandler.HttpReceiveProgress += Downloader_HttpReceiveProgress;
            m_HttpClient = HttpClientFactory.Create(
                handler, progHandler);

            m_HttpClient.BaseAddress = new Uri(Addresses.Rw.Server);
            m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", m_AuthToken);
        }

        private void Downloader_HttpReceiveProgress(Object sender, HttpProgressEventArgs e) {
            if (OnDownloadProgress != null)
                OnDownloadProgress(e.TotalBytes, e.BytesTransferred, e.ProgressPercentage);
        }
        
        /// <summary>
        /// Blocks the calling thread. An HTTP or file failure surfaces from Wait wrapped in an
        /// AggregateException.
        /// </summary>
        public void DownloadTank(string recoveryId, string fileName) {
            Task tsk = DownloadTankAsync(recoveryId, fileName);
            tsk.Wait();
        }

        private async Task DownloadTankAsync(string recoveryId, string fileName) {
            using (var fileStream = new FileStream(fileName,
                FileMode.Create, FileAccess.Write, FileShare.None, 16384, true))
            {
                // For example, recoveryId "42" gives /asm/42/sec/sec.db relative to
                // Addresses.Rw.Server.
                string url = String.Format("/asm/{0}/sec/sec.db", recoveryId);
                using (HttpResponseMessage response = await m_HttpClient.
                    GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream streamToBeReadFrom =
                        await response.Content.ReadAsStreamAsync())
                    {
                        await streamToBeReadFrom.CopyToAsync(fileStream);
                    }
                }
            }
        }
    }
}
