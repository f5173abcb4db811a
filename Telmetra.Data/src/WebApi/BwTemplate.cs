using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Telmetra.Data.WebApi
{
    /// <summary>
    /// The dedupe template calls of the Bw server. Neither call throws: failures come back as an
    /// error response.
    /// </summary>
    public static class BwTemplate
    {
        /// <summary>
        /// Looks the template up by name. A template that the server does not know is answered
        /// with InvalidParameters.
        /// </summary>
        public static TemplateResp GetTemplate(string token, Template template)
        {
            try
            {
                return ApiClientBase.ExecuteRequest<TemplateResp>(token, BaseAddresses.Bw.Server,
                    BaseAddresses.Bw.GetTemplate, template).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                return new TemplateResp { Status = "Error", Error = ErrorCodes.API_ERROR, ErrorMessage = $"{e}" };
            }
        }

        /// <summary>
        /// Downloads the template's db to filePath. The server answers with the file's bytes, or
        /// with a JSON error response.
        /// </summary>
        public static GenericResponse GetTemplateDb(string token, int id, string filePath)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromHours(1);
                    client.BaseAddress = new Uri(BaseAddresses.Bw.Server);
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);

                    var response = client.PostAsJsonAsync(BaseAddresses.Bw.GetTemplateDB, new Template { Id = id }).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    MediaTypeHeaderValue type = response.Content.Headers.ContentType;
                    if (type != null && type.MediaType == "application/json")
                    {
                        return response.Content.ReadAsAsync<GenericResponse>().GetAwaiter().GetResult();
                    }

                    using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        response.Content.CopyToAsync(fs).GetAwaiter().GetResult();
                    }
                    return new GenericResponse { Status = "Ok", Error = ErrorCodes.SUCCESS };
                }
            }
            catch (Exception e)
            {
                return new GenericResponse { Status = "Error", Error = ErrorCodes.API_ERROR, ErrorMessage = $"{e}" };
            }
        }
    }
}
