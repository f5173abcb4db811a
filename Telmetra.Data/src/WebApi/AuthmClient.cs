/*
 * Wraps the machine authentication endpoints. Each method fills a request from Settings or from
 * its arguments, sends it to an Auth server route through ApiClientBase.ExecuteRequest, and
 * returns the typed response. RegisterMachine awaits the call and turns any exception into an
 * error response. AuthenticateMachine, FixSession and both commit calls block on the task with
 * Wait, so their failures surface to the caller as exceptions. GetBackupServers and GetServerTime
 * catch every exception and return null or DateTimeOffset.MinValue instead.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telmetra.Data.WebApi
{
    public class AuthmClient
    {
        public async static Task<MachineRegistrationResp> RegisterMachine(MachineRegistrationReq reqData)
        {
            try
            {
                return await ApiClientBase.ExecuteRequest<MachineRegistrationResp>(
                    BaseAddresses.Auth.Server,
                    BaseAddresses.Auth.RegisterMachine,
                    reqData
                );
            }
            catch (Exception e)
            {
                // Flattens the exception chain into one message, outermost first, one line per
                // level: an outer "A" wrapping an inner "B" yields "A" and "B" on separate lines.
                StringBuilder sb = new StringBuilder();
                while (e != null)
                {
                    sb.AppendLine(e.Message);
                    e = e.InnerException;
                }
                // The caller gets a normal response object rather than an exception, so it must
                // check Error or Status to notice the failure.
                return new MachineRegistrationResp
                {
                    Error = ErrorCodes.SYSTEM_EXCEPTION,
                    Status = "Error",
                    ErrorMessage = sb.ToString(),
                };
            }
        }

        public static AuthResponse AuthenticateMachine()
        {
            AuthRequest reqData = new AuthRequest()
            {
                Login = Settings.UserName,
                MachineId = Settings.MachineId,
                MachineToken = Settings.MachineToken,
                SessionKey = Settings.SessionKey,
            };
            var t = ApiClientBase.ExecuteRequest<AuthResponse>(
                BaseAddresses.Auth.Server,
                BaseAddresses.Auth.AuthenticateMachine,
                reqData
            );
            // Wait blocks the calling thread until the request finishes; if the task faulted, Wait
            // throws and no response is returned.
            t.Wait();
            var resp = t.Result;
            return resp;
        }

        public static FixSessionResp FixSession()
        {
            // Unlike AuthenticateMachine, this request carries SessionKey2 rather than SessionKey.
            FixSessionReq reqData = new FixSessionReq
            {
                Login = Settings.UserName,
                MachineId = Settings.MachineId,
                MachineToken = Settings.MachineToken,
                SessionKey2 = Settings.SessionKey2,
            };
            var t = ApiClientBase.ExecuteRequest<FixSessionResp>(
                BaseAddresses.Auth.Server,
                BaseAddresses.Auth.FixSession,
                reqData
            );
            t.Wait();
            var resp = t.Result;
            return resp;
        }

        public static CommitSessionResp CommitSession_Request(string sessionKey)
        {
            // Both commit calls post to the same CommitSession route; they differ only in Action
            // ("Request" or "Commit") and in the SessionKey3 that the Commit form adds.
            CommitSessionReq reqData = new CommitSessionReq
            {
                Action = "Request",
                Login = Settings.UserName,
                MachineId = Settings.MachineId,
                MachineToken = Settings.MachineToken,
                SessionKey = sessionKey,
                SessionKey2 = Settings.SessionKey2,
            };
            var t = ApiClientBase.ExecuteRequest<CommitSessionResp>(
                BaseAddresses.Auth.Server,
                BaseAddresses.Auth.CommitSession,
                reqData
            );
            t.Wait();
            var resp = t.Result;
            return resp;
        }

        public static CommitSessionResp CommitSession_Commit(string sessionKey, string sessionKey3)
        {
            CommitSessionReq reqData = new CommitSessionReq
            {
                Action = "Commit",
                Login = Settings.UserName,
                MachineId = Settings.MachineId,
                MachineToken = Settings.MachineToken,
                SessionKey = sessionKey,
                SessionKey2 = Settings.SessionKey2,
                SessionKey3 = sessionKey3,
            };
            var t = ApiClientBase.ExecuteRequest<CommitSessionResp>(
                BaseAddresses.Auth.Server,
                BaseAddresses.Auth.CommitSession,
                reqData
            );
            t.Wait();
            var resp = t.Result;
            return resp;
        }

        public static BackupServerResp GetBackupServers(string token)
        {
            try
            {
                // The request body is a GenericResponse carrying only Status "Ok" and SUCCESS;
                // GetServerTime sends the same shape.
                GenericResponse reqBase = new GenericResponse
                {
                    Status = "Ok",
                    Error = ErrorCodes.SUCCESS
                };
                // This overload takes the caller's token ahead of the server address, unlike the
                // other calls in this class.
                var t = ApiClientBase.ExecuteRequest<BackupServerResp>(
                    token,
                    BaseAddresses.Auth.Server,
                    BaseAddresses.Auth.BackupServers,
                    reqBase
                );
                t.Wait();
                var resp = t.Result;
                return resp;
            }
            catch (Exception e)
            {
                // Any failure, including one thrown out of Wait, ends here, and the method then
                // returns null.
                token = e.Message;
            }
            return null;
        }

        public static DateTimeOffset GetServerTime()
        {
            try
            {
                // tr1 and tr4 bracket the whole round trip on the local clock.
                DateTime tr1 = DateTime.Now;
                GenericResponse reqBase = new GenericResponse
                {
                    Status = "Ok",
                    Error = ErrorCodes.SUCCESS
                };
                var t = ApiClientBase.ExecuteRequest<ServerTimeResp>(
                    BaseAddresses.Auth.Server,
                    BaseAddresses.Auth.ServerTime,
                    reqBase
                );
                t.Wait();
                var resp = t.Result;
                DateTime tr4 = DateTime.Now;
                // A response whose Status is not "Ok" falls through to MinValue, exactly as an
                // exception does.
                if (resp.Status == "Ok")
                {
                    // Half the measured round trip is added to the server's time: if the call took
                    // 240 ms, the result is ServerDateTime plus 120 ms.
                    double diff = (tr4 - tr1).TotalMilliseconds;
                    Console.WriteLine("Diff {0}", diff / 2);
                    return resp.ServerDateTime.AddMilliseconds(diff / 2);
                }
            }
            catch (Exception )
            {
            }
            // MinValue is the only failure signal, so callers must compare the result against it.
            return DateTimeOffset.MinValue;
        }
    }
}
