/*
 * Defines request and response shapes for the JSON calls. GenericResponse carries the status and
 * error fields that ApiClientBase fills on failure, and AuthResp adds the returned token.
 */
namespace Telmetra.Data.Api
{
    public class GenericResponse
    {
        public string Status { get; set; }
        public ErrorCode Error { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AuthReq
    {
        public AuthReq(string login, string password)
        {
            Username = login;
            Password = password;
        }

        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class AuthResp : GenericResponse
    {
        public string Token { get; set; }
    }
}
