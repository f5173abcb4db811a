using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Telmetra.Data.WebApi
{
    /// <summary>
    /// Sends the program's logs to the Bw server's debug log store, for the improvement program
    /// and after a crash of the engine.
    /// </summary>
    public class IIPClient : ApiClientBase, IDisposable
    {
        public IIPClient(string token)
            : base(BaseAddresses.Bw.Server, token, false)
        {
        }

        /// <summary>
        /// Uploads the file as one multipart/form-data part named "log", with kind ("Backup Crash",
        /// "Backup" or "Service") as the Kind query parameter. The file is read while another
        /// process may still write it. Never throws: failures come back as SYSTEM_EXCEPTION.
        /// </summary>
        public GenericResponse SendLog(string kind, string path)
        {
            try
            {
                string address = String.Format("{0}?Kind={1}", BaseAddresses.Bw.SaveDebugLog, Uri.EscapeDataString(kind));
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new StreamContent(fs);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(fileContent, "log", Path.GetFileName(path));

                    return ExecuteRequest<GenericResponse>(address, content);
                }
            }
            catch (Exception e)
            {
                // The file could not be opened.
                return new GenericResponse { Status = "Error", Error = ErrorCodes.SYSTEM_EXCEPTION, ErrorMessage = $"{e}" };
            }
        }

        /// <summary>
        /// Nothing to release: the HttpClient of ApiClientBase goes with the object, as for the
        /// other server clients.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
