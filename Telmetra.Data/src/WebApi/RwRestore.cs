/*
 * Downloads a file from the Rw server to a local path, using an HttpClient that sends the caller's
 * token in its Authorization header. The constructor and SetToken build that client, optionally
 * with a progress handler whose receive reports are forwarded to OnDownloadProgress. DownloadFsDb
 * then streams the response body straight to disk. Calling SetToken again replaces the client and
 * disposes the old one.
 */
namespace Telmetra.Data.WebApi
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http.Handlers;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Newtonsoft.Json;
    using System.Threading.Tasks;


    public class RwRestore
    {
        #region Public Interfaces
        /// <summary>
        /// Raised only when the client was built with the progress handler; totalSize is null when
        /// the response states no length.
        /// </summary>
        public event DownloadProgressDelegate OnDownloadProgress;
        #endregion Public Interfaces

        #region Private Members
        /// <summary>
        /// SetToken reads this each time it runs, so the handler choice made in the constructor
        /// holds for every client rebuilt later.
        /// </summary>
        private bool m_UseProgHandler;
        private string m_AuthToken;
        private HttpClient m_HttpClient;
        #endregion Private Members

        #region Constructors
        public RwRestore(string token, bool useProg)
        {
            m_UseProgHandler = useProg;
            SetToken(token);
        }
        #endregion Constructors

        public void SetToken(string token)
        {
            m_AuthToken = token;

            // Default headers belong to the client, so a new token needs a new client, and the old
            // one is disposed first.
            if (m_HttpClient != null)
            {
                m_HttpClient.Dispose();
                m_HttpClient = null;
            }

            var clientHandler = new HttpClientHandler();
            if (clientHandler.SupportsAutomaticDecompression)
            {
                // Only Deflate is requested, so the handler does not decompress gzip-encoded
                // bodies.
                clientHandler.AutomaticDecompression = DecompressionMethods.Deflate;
            }

            if (m_UseProgHandler)
            {
                var hProg = new ProgressMessageHandler();
                hProg.HttpSendProgress += hProg_HttpSendProgress;
                hProg.HttpReceiveProgress += hProg_HttpReceiveProgress;
                // The progress handler is chained in front of clientHandler, so it reports on
                // every request this client makes.
                m_HttpClient = HttpClientFactory.Create(clientHandler, hProg);
            }
            else
            {
                m_HttpClient = HttpClientFactory.Create(clientHandler, new DelegatingHandler[] { });
            }

            m_HttpClient.BaseAddress = new Uri(BaseAddresses.Rw.Server);

            // The token becomes the whole header value, with no scheme added and no format check.
            m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                "Authorization", m_AuthToken);
        }

        void hProg_HttpReceiveProgress(object sender, HttpProgressEventArgs e)
        {
            if (OnDownloadProgress != null)
            {
                OnDownloadProgress(e.TotalBytes, e.BytesTransferred, e.ProgressPercentage);
            }
        }

        // We never do uploads with RW
        void hProg_HttpSendProgress(object sender, HttpProgressEventArgs e)
        {
        }

        #region Downloader
        async public Task DownloadFsDb(string filePathName)
        {
            // FileMode.Create truncates an existing file; the 16384-byte buffer and the async flag
            // let CopyToAsync write without blocking a thread.
            using (var filestream = new FileStream(filePathName, FileMode.Create,
                FileAccess.Write, FileShare.None,
                16384, true))
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is copied to
                // the file as it streams rather than being buffered in memory first.
                using (var response = await m_HttpClient.GetAsync(
                    BaseAddresses.Rw.GetFsDb, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here, after FileMode.Create has already created
                    // or emptied the file.
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        await stream.CopyToAsync(filestream);
                    }
                }
            }

            return;
        }
        #endregion Downloader
    }
}
