using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;

namespace Telmetra.Data.Api
{
    public class RecoverySession : ApiClientBase
    {
        public RecoverySession(string token) : base(Addresses.Rw.Server, token, false)
        {
        }

        /// <summary>
        /// API call SendPing - ping the server
        /// </summary>
        public void SendPing()
        {
            GenericResponse r = new GenericResponse();
            r.Error = ErrorCode.SUCCESS;
            r.Status = "Ok";
            this.ExecuteJsonRequest<GenericResponse>(Addresses.Rw.Ping, r);
        }

        /// <summary>
        /// API call SendCommand - sends a server command
        /// </summary>
        /// <param name="cmdName"></param>
        public CommandResp SendCommand(string cmdName)
        {
            var req = new CommandReq { Name = cmdName };
            var resp = this.ExecuteJsonRequest<CommandResp>(Addresses.Rw.AddCommand, req);
            return resp;
        }

        /// <summary>
        /// API call SendCommandStatus - sends a command status request to server
        /// </summary>
        /// <param name="cmdId"></param>
        public CommandStatusResp GetCommandStatus(int cmdId)
        {
            // The status request reuses CommandResp so the body carries just CommandId.
            var req = new CommandResp { CommandId = cmdId };
            var resp = this.ExecuteJsonRequest<CommandStatusResp>(Addresses.Rw.CommandStatus, req);
            return resp;
        }

        /// <summary>
        /// API call GetSecBlocks - query server to all sec blocks and their securities.
        /// </summary>
        /// <param name="recoveryId"></param>
        public SecBlocksResp GetSecBlocks(string recoveryId)
        {
            string requestUrl = string.Format("/asm/{0}/sec/sec.json", recoveryId);
            
            try
            {
                // The sec block list is a static JSON file under the recovery id, read with a
                // plain GET rather than a JSON POST.
                var resp = m_HttpClient.GetAsync(requestUrl).GetAwaiter().GetResult();
                resp.EnsureSuccessStatusCode();
                var blockList = resp.Content.ReadAsAsync<System.Collections.Generic.List<SecBlock>>().GetAwaiter().GetResult();
                // The list is wrapped into a response object so callers check Status the same way
                // as for the other calls.
                return new SecBlocksResp { Blocks = blockList, Status = "Ok", Error = ErrorCode.SUCCESS };
            }
            catch (Exception ex)
            {
                return new SecBlocksResp
                {
                    Error = ErrorCode.SYSTEM_EXCEPTION,
                    Status = "Error",
                    ErrorMessage = string.Format("{0}", ex)
                };
            }
        }

        /// <summary>
        /// API call DeleteSecBlockData - tells server to delete any sec data it currently have.
        /// Should be called before GetSecBlocks()
        /// </summary>
        public GenericResponse DeleteSecBlockData()
        {
            GenericResponse r = new GenericResponse();
            r.Error = ErrorCode.SUCCESS;
            r.Status = "Ok";
            var resp = this.ExecuteJsonRequest<GenericResponse>(Addresses.Rw.DelSecData, r);
            return resp;
        }

        /// <summary>
        /// API call AddFileList - add a list of files to download from second layer of backup
        /// </summary>
        /// <param name="req"></param>
        public GenericResponse AddFileList(List<RestoreFile> req)
        {
            var resp = this.ExecuteJsonRequest<GenericResponse>(Addresses.Rw.AddFileList, req);
            return resp;
        }

        /// <summary>
        /// API call GetReadyFileParts - get list of files parts, which are ready to in server
        /// </summary>
        public FilePartResp GetReadyFileParts()
        {
            GenericResponse req = new GenericResponse();
            req.Error = ErrorCode.SUCCESS;
            req.Status = "Ok";
            var resp = this.ExecuteJsonRequest<FilePartResp>(Addresses.Rw.FileDataList, req);
            if (resp.Status == "Ok")
            {
                // Only the ids of the returned parts are sent back to mark them fetched.
                var lst = resp.PartList.AsParallel().Select(x => x.Id).ToList();
                // Marking is tried up to three times; if all attempts fail, the parts are still
                // returned, and the server may list them again.
                for (int i = 0; i < 3; i++)
                {
                    var jsonResp = this.ExecuteJsonRequest<GenericResponse>(Addresses.Rw.MarkFileListFetched, lst);
                    if (jsonResp.Status == "Ok")
                        break;
                }
            }
            return resp;
        }

        /// <summary>
        /// API call DeleteFilePart - delete a single part from server, to clean its storage space
        /// </summary>
        /// <param name="partId"></param>
        public GenericResponse DeleteFilePart(long partId)
        {
            var req = new DeletePartReq { Id = partId };
            var resp = this.ExecuteJsonRequest<GenericResponse>(Addresses.Rw.DelFileData, req);
            return resp;
        }

        /// <summary>
        /// API call EndSession - request to end the recovery session with agent.
        /// </summary>
        public GenericResponse EndSession()
        {
            GenericResponse r = new GenericResponse();
            r.Error = ErrorCode.SUCCESS;
            r.Status = "Ok";
            var resp = this.ExecuteJsonRequest<GenericResponse>(Addresses.Rw.EndSession, r);
            return resp;
        }
    }
}
