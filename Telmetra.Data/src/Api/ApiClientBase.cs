/*
 * Wraps one HttpClient per instance with a base address, a JSON Accept header and an optional raw
 * Authorization token, and offers POST-as-JSON helpers on it. The instance helpers turn HTTP and
 * transport failures into a fresh T with its GenericResponse error fields set, rather than
 * throwing. The static ExecuteRequest overloads create a short-lived client per call and do throw.
 * DownloadFileAsync streams a GET body straight to disk.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Handlers;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace Telmetra.Data.Api
{
    public class ApiClientBase
    {
        bool m_UseProgHandler;
        string m_BaseAddress;
        /// <summary>
        /// The token is sent verbatim as the Authorization header value, so any scheme such as
        /// Bearer must already be part of the string.
        /// </summary>
        internal string m_AuthToken;
        internal HttpClient m_HttpClient;

        public ApiClientBase(string baseAddress, string token, bool useProgHandler)
        {
            m_UseProgHandler = useProgHandler;
            m_BaseAddress = baseAddress;
            m_AuthToken = token;

            m_UseProgHandler = false;
            if (m_UseProgHandler)
            {
                var progressHandler = new ProgressMessageHandler();
                progressHandler.HttpSendProgress += ApiClient_HttpSendProgress;

                m_HttpClient = HttpClientFactory.Create(progressHandler);
            }
            else
            {
                m_HttpClient = new HttpClient();
            }

            // The endpoint paths start with a slash, so standard URI resolution makes them replace
            // any path segment in this base rather than append to it.
            m_HttpClient.BaseAddress = new Uri(m_BaseAddress);
            // This raises the 100 second HttpClient default so long-running posts are not
            // cancelled early.
            m_HttpClient.Timeout = TimeSpan.FromHours(5);

            m_HttpClient.DefaultRequestHeaders.Accept.Clear();
            m_HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // AuthClient passes null because it has no token yet, so no Authorization header is
            // added.
            if (m_AuthToken != null)
            {
                // TryAddWithoutValidation accepts the raw token even when it does not parse as a
                // scheme and parameter, which Add would reject.
                m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", m_AuthToken);
            }
        }

        void ApiClient_HttpSendProgress(object sender, HttpProgressEventArgs e)
        {
        }

        /// <summary>
        /// This is the blocking variant: Wait and Result hold the calling thread until the body is
        /// read. Any failure surfaces as an AggregateException, whose text becomes ErrorMessage.
        /// </summary>
        public T ExecuteJsonRequest<T>(string address, object data)
        {

            try
            {
                var task = m_HttpClient.PostAsJsonAsync(address, data);
                task.Wait();

                var resp = task.Result;

                if (resp.IsSuccessStatusCode)
                {

                    var contentTask = resp.Content.ReadAsAsync<T>();
                    contentTask.Wait();

                    return contentTask.Result;
                }
                else
                {
                    throw new Exception(resp.ToString());
                }
            }
            catch (Exception e)
            {
                // T needs a public parameterless constructor and must derive from GenericResponse,
                // because the error fields below are set through that cast.
                var s = (T)Activator.CreateInstance(typeof(T));
                var gr = s as GenericResponse;

                gr.Error = ErrorCode.SYSTEM_EXCEPTION;
                gr.Status = "Error";
                gr.ErrorMessage = String.Format("{0}", e);

                return s;
            }
        }
        public async Task DownloadFileAsync(string url, string fileName)
        {
            // FileMode.Create creates or truncates the file before the request is sent, so a
            // failed download leaves an empty or partial file behind.
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 16384, true))
            {
                // ResponseHeadersRead returns once headers arrive so the body can be copied as it
                // streams; an error status throws.
                using (var resp = await m_HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using (var stream = await resp.Content.ReadAsStreamAsync())
                    {
                        await stream.CopyToAsync(fs);
                    }
                }
            }
        }

        /// <summary>
        /// This has the same contract as ExecuteJsonRequest but is awaited, so the caught exception
        /// is the original one rather than an AggregateException.
        /// </summary>
        public async Task<T> ExecuteJsonRequestAsync<T>(string address, object data)
        {
            try
            {
                var resp = await m_HttpClient.PostAsJsonAsync(address, data);

                if (resp.IsSuccessStatusCode)
                {
                    T retVal = await resp.Content.ReadAsAsync<T>();

                    return retVal;
                }
                else
                {
                    throw new Exception(resp.ToString());
                }
            }
            catch (Exception e)
            {
                var s = (T)Activator.CreateInstance(typeof(T));
                var gr = s as GenericResponse;

                gr.Error = ErrorCode.SYSTEM_EXCEPTION;
                gr.Status = "Error";
                gr.ErrorMessage = String.Format("{0}", e);

                return s;
            }
        }

        /// <summary>
        /// Unlike the instance helpers, this throws. A non-success status gives an exception whose
        /// message is only the status name, e.g. NotFound for 404, and no Authorization header is
        /// sent.
        /// </summary>
        public static async Task<T> ExecuteRequest<T>(string server, string address, object data)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(server);

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var resp = await client.PostAsJsonAsync(address, data);

                if (resp.IsSuccessStatusCode)
                {
                    T retVal = await resp.Content.ReadAsAsync<T>();

                    return retVal;
                }
                else
                {
                    throw new Exception(resp.StatusCode.ToString());
                }
            }
        }

        /// <summary>
        /// This matches the overload above, except that the token is added verbatim as the
        /// Authorization header.
        /// </summary>
        public static async Task<T> ExecuteRequest<T>(string token, string server, string address, object data)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(server);

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);

                var resp = await client.PostAsJsonAsync(address, data);

                if (resp.IsSuccessStatusCode)
                {
                    T retVal = await resp.Content.ReadAsAsync<T>();

                    return retVal;
                }
                else
                {
                    throw new Exception(resp.StatusCode.ToString());
                }
            }
        }
    }
}
