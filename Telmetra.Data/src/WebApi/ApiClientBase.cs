/*
 * Sends JSON and HTTP-content POST requests to a web API and turns their results into typed
 * responses. One shared HttpClient per instance is rebuilt by SetToken whenever the token or
 * server changes; the constructor and SetServer both go through it. The instance methods catch
 * every exception and return a GenericResponse-derived object that carries the error. The static
 * overloads build a throwaway client per call and let failures propagate. When built with the
 * progress handler, upload progress is reported through OnArchiveProgress, keyed by the multipart
 * boundary of the request.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Telmetra.Data.WebApi
{
    public class ApiClientBase 
    {
        /// <summary>
        /// Fixed at construction; on every rebuild it decides whether the client is wrapped in a
        /// ProgressMessageHandler that feeds OnArchiveProgress.
        /// </summary>
        private bool m_UseProgHandler = false;
        private string m_BaseAddress;
        private string m_AuthToken;
        /// <summary>
        /// The single client used by all instance request methods; it is replaced rather than
        /// modified whenever the token or server changes.
        /// </summary>
        private HttpClient m_HttpClient = null;
        public event ArchiveProgress OnArchiveProgress;

        public ApiClientBase(string baseAddress, string token, bool useProgHandler)
        {
            m_UseProgHandler = useProgHandler;
            m_BaseAddress = baseAddress;
            SetToken(token);
        }

        /// <summary>
        /// Disposes any existing client and builds a fresh one from the current base address and
        /// token, so headers, timeout and handler are always applied together; a bad base address
        /// makes the Uri constructor throw here.
        /// </summary>
        public void SetToken(string token)
        {
            m_AuthToken = token;
            if (m_HttpClient != null)
            {
                m_HttpClient.Dispose();
                m_HttpClient = null;
            }

            if (m_UseProgHandler)
            {
                // Send-progress events from this handler reach ApiClient_HttpSendProgress for
                // every request made through the rebuilt client.
                var progHandler = new ProgressMessageHandler();
                progHandler.HttpSendProgress += ApiClient_HttpSendProgress;
                m_HttpClient = HttpClientFactory.Create(progHandler);

            }
            else
            {
                m_HttpClient = new HttpClient();
            }


            m_HttpClient.BaseAddress = new Uri(m_BaseAddress);
            m_HttpClient.Timeout = TimeSpan.FromHours(5); // 5 hours.
            m_HttpClient.DefaultRequestHeaders.Accept.Clear();
            m_HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The token is added without header validation, so it is sent exactly as given,
            // including any scheme prefix the caller put in it.
            m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", m_AuthToken);
        }

        public void SetServer(string server)
        {
            server = string.Format("https://{0}", server);
            string previous = m_BaseAddress;
            m_BaseAddress = server;

            try
            {
                // Failures while rebuilding, such as a malformed host, are swallowed and the
                // client is rebuilt on the previous address.
                SetToken(m_AuthToken);
            }
            catch (System.Exception)
            {
                m_BaseAddress = previous;
                SetToken(m_AuthToken);
            }
        }

        /// <summary>
        /// Raises OnArchiveProgress on a separate task so that the sending thread is not held up by
        /// subscribers; the event is checked again inside the task because a handler may be removed
        /// before the task runs.
        /// </summary>
        private void ApiClient_HttpSendProgress(object sender, HttpProgressEventArgs e)
        {
            if (OnArchiveProgress != null)
                Task.Factory.StartNew(() =>
                {
                    var request = sender as HttpRequestMessage;
                    var boundary = request.Content.Headers.ContentType.Parameters.Where(x => x.Name == "boundary")
                        .FirstOrDefault();

                    // The boundary parameter is often quoted, so the quotes are stripped to get
                    // the upload id; requests without a multipart boundary raise no progress
                    // event.
                    var upload_id = boundary == null ? "None" : boundary.Value.Replace("\"", "");
                    if (upload_id != "None")
                    {
                        OnArchiveProgress?.Invoke(upload_id, e.BytesTransferred, e.TotalBytes);
                    }
                });
        }

        /// <summary>
        /// Posts data serialized as JSON and blocks until the body is read into T; a non-success
        /// status is turned into an exception so that it goes through the same catch path as
        /// transport failures.
        /// </summary>
        public T ExecuteJsonRequest<T>(string address, object data)
        {
            try
            {
                var response = m_HttpClient.PostAsJsonAsync(address, data).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsAsync<T>().GetAwaiter().GetResult();
                    return result;
                }

                throw new Exception(response.ToString());
            }
            catch (Exception ex)
            {
                // T must derive from GenericResponse and have a parameterless constructor, since
                // the error object is created and filled in through that base type.
                var result = (T) Activator.CreateInstance(typeof(T));
                var gr = result as GenericResponse;
                gr.Error = ErrorCodes.API_ERROR;
                gr.Status = "Error";
                gr.ErrorDetails = ex.Message;
                gr.exception = ex;
                gr.ErrorMessage = $"{ex}";

                return result;
            }
        }

        /// <summary>
        /// Blocking POST of prepared content; on any failure it returns a T marked SYSTEM_EXCEPTION
        /// instead of throwing.
        /// </summary>
        public T ExecuteRequest<T>(string address, HttpContent data)
        {
            Uri reqUri = null;
            HttpResponseMessage response = null;

            try
            {
                response = m_HttpClient.PostAsync(address, data).GetAwaiter().GetResult();
                // reqUri and response stay null when the POST itself fails, so the error message
                // then reads "Uri: " and "Resp: " with nothing after them.
                reqUri = response.RequestMessage.RequestUri;
                response.EnsureSuccessStatusCode();
                var result = response.Content.ReadAsAsync<T>().GetAwaiter().GetResult();
                return result;
            }
            catch (Exception ex)
            {
                var result = (T) Activator.CreateInstance(typeof(T));
                var gr = result as GenericResponse;
                gr.Error = ErrorCodes.SYSTEM_EXCEPTION;
                gr.Status = "Error";
                gr.ErrorMessage = $"Uri: {reqUri}\nException {ex}\nResp: {response}";

                return result;
            }
        }

        /// <summary>
        /// Same flow as the HttpContent overload, chosen by overload resolution when the argument
        /// is statically a CompressedContent.
        /// </summary>
        public T ExecuteRequest<T>(string address, CompressedContent data)
        {
            Uri reqUri = null;
            HttpResponseMessage response = null;
            try
            {
                response = m_HttpClient.PostAsync(address, data).GetAwaiter().GetResult();
                reqUri = response.RequestMessage.RequestUri;
                response.EnsureSuccessStatusCode();
                var result = response.Content.ReadAsAsync<T>().GetAwaiter().GetResult();
                return result;
            }
            catch (Exception ex)
            {
                var result = (T) Activator.CreateInstance(typeof(T));
                var gr = result as GenericResponse;
                gr.Error = ErrorCodes.SYSTEM_EXCEPTION;
                gr.Status = "Error";
                gr.ErrorMessage = $"Uri: {reqUri}\nException {ex}\nResp: {response}";

                return result;
            }
        }

        /// <summary>
        ///     Send API request to server
        /// </summary>
        public async Task<T> ExecuteRequestAsync<T>(string address, HttpContent data)
        {
            Uri reqUri = null;
            HttpResponseMessage response = null;
            try
            {
                // Awaited counterpart of ExecuteRequest with the same error mapping, so the
                // calling thread is not blocked.
                response = await m_HttpClient.PostAsync(address, data);
                reqUri = response.RequestMessage.RequestUri;
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadAsAsync<T>();
                return result;
            }
            catch (Exception ex)
            {
                var result = (T) Activator.CreateInstance(typeof(T));
                var gr = result as GenericResponse;
                gr.Error = ErrorCodes.SYSTEM_EXCEPTION;
                gr.Status = "Error";
                gr.ErrorMessage = $"Uri: {reqUri}\nException {ex}\nResp: {response}";

                return result;
            }
        }

        /// <summary>
        /// Uses its own client with a 10-minute timeout and no Authorization header, disposed after
        /// the call; a non-success status throws an exception carrying only the status code.
        /// </summary>
        public static async Task<T> ExecuteRequest<T>(string server, string address, object data)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                client.BaseAddress = new Uri(server);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await client.PostAsJsonAsync(address, data);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsAsync<T>();
                    return result;
                }

                throw new Exception(response.StatusCode.ToString());
            }
        }

        /// <summary>
        /// Token comes first and is sent as the Authorization header; failures propagate to the
        /// caller, as EnsureSuccessStatusCode throws for any non-success status.
        /// </summary>
        public static async Task<T> ExecuteRequest<T>(string token, string server, string address, object data)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                client.BaseAddress = new Uri(server);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);

                var response = await client.PostAsJsonAsync(address, data);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadAsAsync<T>();
                return result;
            }
        }
    }
}
