/*
 * Plain data classes for a session-based restore web API: responses extend GenericResponse, and
 * every request class carries a RestoreId. SessionStartResp is the response that hands a RestoreId
 * back, so that value ties the command, file-list, part-deletion, fetched-marking and end-session
 * requests to one session.
 */
using System;
using System.Collections.Generic;

namespace Telmetra.Data.WebApi
{
    public class ServerTimeResp : GenericResponse
    {
        public String ServerTime { get; set; }

        public DateTimeOffset ServerDateTime
        {
            get
            {
                DateTimeOffset result;

                // A null or unparseable ServerTime yields DateTimeOffset.MinValue instead of
                // throwing, so callers must treat MinValue as "no valid server time". The value is
                // parsed again on every read.
                return DateTimeOffset.TryParse(this.ServerTime, out result) ? result : DateTimeOffset.MinValue;
            }
        }
    }

    public class SessionStartResp : GenericResponse
    {
        public String RestoreId { get; set; }

        public int Store { get; set; }
    }

    public class GenRestReq
    {
        public String RestoreId { get; set; }
    }

    public class CommandReq
    {
        public String RestoreId { get; set; }

        public String Name { get; set; }
    }

    public class CommandResp : GenericResponse
    {
        public String RestoreId { get; set; }

        public int CommandId { get; set; }
    }

    public class MarkFetchedReq
    {
        public String RestoreId { get; set; }

        /// <summary>
        /// A list of 64-bit identifiers sent in one request, as opposed to the single Id in
        /// DeletePartReq.
        /// </summary>
        public List<Int64> Ids { get; set; }
    }

    public class CommandStatusResp : GenericResponse
    {
        public String CommandStatus { get; set; }
    }

    public class RestoreFileReq
    {
        public String RestoreId { get; set; }

        public List<RestoreFile> FileList { get; set; }
    }

    public class FilePartResp : GenericResponse
    {
        public List<FilePart> PartList { get; set; }
    }

    public class DeletePartReq
    {
        public String RestoreId { get; set; }

        public Int64 Id { get; set; }
    }

    public class EndSessionReq
    {
        public String RestoreId { get; set; }
    }
}
