using System.Net.Http;

namespace Telmetra.Data.Api
{
    public class RecoveryClient : ApiClientBase
    {
        /// <summary>
        /// Passing true for useProgHandler has the base client install a progress handler.
        /// </summary>
        public RecoveryClient(string token, bool useProgHandler)
            : base(Addresses.Rw.Server, token, useProgHandler)
        {
        }

        /// <summary>
        /// API call StartSession - Starts a recovery session with agent. 
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="backupid"></param>
        /// <returns></returns>
        public SessionStartResp StartSession(string machineId, string backupid)
        {
            // The server field names come from the ID_MAC and ID_BACKUP property names.
            var req = new SessionStartReq { ID_BACKUP = backupid, ID_MAC = machineId };
            var resp = this.ExecuteJsonRequest<SessionStartResp>(Addresses.Rw.StartSession, req);
            return resp;
        }
    }

}
