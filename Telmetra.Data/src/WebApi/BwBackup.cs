/*
 * Client for the Bw server's sub-session calls. The constructor points ApiClientBase at Bw.Server
 * and tunes that host's ServicePoint. Each method posts a JSON request through ExecuteJsonRequest
 * and returns the typed reply.
 */
using System;
using System.Net;

namespace Telmetra.Data.WebApi
{
    public class BwBackup : ApiClientBase
    {
        public int ActiveUploads;

        public BwBackup(string token, bool useProg)
            : base(BaseAddresses.Bw.Server, token, useProg)
        {
            ActiveUploads = 0;
            // The ServicePoint is shared by every HttpWebRequest to this host in the process. Its
            // settings (no 100-continue handshake, up to 50 connections, Nagle off) therefore also
            // apply to other clients of the same server.
            ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(BaseAddresses.Bw.Server));
            sp.Expect100Continue = false;
            sp.ConnectionLimit = 50;
            sp.UseNagleAlgorithm = false;
        }

        public StartSubSessionResp StartSubSession(StartSubSessionReq req)
        {
            StartSubSessionResp resp = ExecuteJsonRequest<StartSubSessionResp>(BaseAddresses.Bw.StartSubSession, req);
            return resp;
        }

        public GenericResponse CompleteSubSession(EndSubSessionReq req)
        {
            GenericResponse resp = ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.CompleteSubSession, req);
            return resp;
        }

        public GenericResponse EndSubSession(string subTicket)
        {
            // Only SubTicket is set, and the request goes to the DoneSubSession route.
            EndSubSessionReq req = new EndSubSessionReq();
            req.SubTicket = subTicket;
            GenericResponse resp = ExecuteJsonRequest<GenericResponse>(BaseAddresses.Bw.EndSubSession, req);
            return resp;
        }
    }
}
