/*
 * Wraps the restore API on the Rw server in synchronous JSON posts made through ApiClientBase.
 * StartSession and SendPing send a bare Ok body with no restore id. Every other call copies the
 * stored m_RestoreId into its request, so those calls depend on SetRestoreId having been called
 * first. GetReadyFileParts is the only call that makes more than one request: it lists the ready
 * parts and then asks the server to mark that batch as fetched. Results from the base client are
 * returned to the caller as they arrive, and only the listing call looks at their Status.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Runtime;
using System.Web;

namespace Telmetra.Data.WebApi
{
    /// <summary>
    /// Session-level calls for one restore; SetRestoreId must be called after StartSession, because
    /// every later request carries m_RestoreId.
    /// </summary>
    public class RestoreSession: ApiClientBase
    {
        /// <summary>
        /// Null until SetRestoreId runs, so any request built before then carries a null restore
        /// id.
        /// </summary>
        string m_RestoreId;

        /// <summary>
        /// Every request goes to the Rw server address with the given token handed to the base
        /// client.
        /// </summary>
        public RestoreSession(string token): base(BaseAddresses.Rw.Server, token, false)
        {
            
        }

        public SessionStartResp StartSession()
        {
            // The start request body is a GenericResponse with Ok status.
            var req = new GenericResponse();
            req.Status = "Ok";
            req.Error = ErrorCodes.SUCCESS;
            var respObj = ExecuteJsonRequest<SessionStartResp>(BaseAddresses.Rw.StartSession, req);
            return respObj;
        }

        public void SetRestoreId(string restoreId)
        {
            m_RestoreId = restoreId;
        }

        public void SendPing()
        {
            var reqobj = new GenericResponse();
            reqobj.Error = ErrorCodes.SUCCESS;
            reqobj.Status = "Ok";
            // The ping response is not checked.
            base.ExecuteJsonRequest<GenericResponse>(BaseAddresses.Rw.Ping, reqobj);
        }

        public CommandResp SendCommand(string cmdName)
        {
            var reqObj = new CommandReq();
            reqObj.Name = cmdName;
            reqObj.RestoreId = m_RestoreId;
            var respObj = base.ExecuteJsonRequest<CommandResp>(BaseAddresses.Rw.AddCommand, reqObj);
            return respObj;
        }

        public CommandStatusResp GetCommandStatus(int cmdId)
        {
            // A CommandResp object serves as the request body here, carrying the command id and
            // the restore id.
            var reqObj = new CommandResp() { CommandId = cmdId, RestoreId = m_RestoreId };
            var respObj = ExecuteJsonRequest<CommandStatusResp>(BaseAddresses.Rw.CommandStatus, reqObj);
            return respObj;
        }

        public GenericResponse AddFileList(List<RestoreFile> fileList)
        {
            var reqObj = new RestoreFileReq();
            reqObj.RestoreId = m_RestoreId;
            reqObj.FileList = fileList;
            var respObj = base.ExecuteJsonRequest<GenericResponse>(BaseAddresses.Rw.AddFileList, reqObj);
            return respObj;
        }

        public FilePartResp GetReadyFileParts()
        {
            var reqObj = new GenRestReq();
            reqObj.RestoreId = m_RestoreId;
            var respObj = ExecuteJsonRequest<FilePartResp>(BaseAddresses.Rw.FileDataList, reqObj);
            // Listed parts are marked fetched so the server will not hand them out again; a failed
            // listing marks nothing.
            if (respObj.Status == "Ok")
            {
                var markReq = new MarkFetchedReq();
                markReq.RestoreId = m_RestoreId;
                // AsParallel without AsOrdered may yield the ids in a different order from
                // PartList, and an empty list still sends a mark request.
                markReq.Ids = respObj.PartList.AsParallel().Select(x => x.Id).ToList();
                // Marking is tried up to three times; if all fail, the parts are still returned
                // and may be listed again later.
                for (int i=0; i<3; i++)
                {
                    var markRet = ExecuteJsonRequest<GenericResponse>(BaseAddresses.Rw.MarkFileListFetched, markReq);
                    if (markRet.Status == "Ok")
                    {
                        break;
                    }
                }
            }
            return respObj;
        }

        /// <summary>
        /// Synchronous counterpart of PartDownloader.DeleteFilePartAsync, but it takes the restore
        /// id from m_RestoreId rather than a constructor argument.
        /// </summary>
        public GenericResponse DeleteFilePart(long partId)
        {
            var reqObj = new DeletePartReq();
            reqObj.Id = partId;
            reqObj.RestoreId = m_RestoreId;
            var respObj = ExecuteJsonRequest<GenericResponse>(BaseAddresses.Rw.DelFileData, reqObj);
            return respObj;
        }

        /// <summary>
        /// m_RestoreId is left set after this call, so later calls on this instance still name the
        /// ended restore.
        /// </summary>
        public GenericResponse EndSession()
        {
            var reqObj = new EndSessionReq();
            reqObj.RestoreId = m_RestoreId;
            var respObj = ExecuteJsonRequest<GenericResponse>(BaseAddresses.Rw.EndSession, reqObj);
            return respObj;
        }
    }
}
