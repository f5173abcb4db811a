/*
 * Posts an AuthReq to the authentication server's Authenticate path with no Authorization header;
 * failures come back inside AuthResp.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Telmetra.Data.Api
{
    public class AuthClient : ApiClientBase
    {
        public AuthClient() : base(Addresses.Auth.Server, null, false)
        {
        }
        
        public async Task<AuthResp> AuthenticateAsync(AuthReq req)
        {
            return await ExecuteJsonRequestAsync<AuthResp>(Addresses.Auth.Authenticate, req);
        }
    }
}
