using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telmetra.Data.WebApi
{
    /// <summary>
    /// Sends another content gzip-compressed, with its Content-Type and Content-Encoding: gzip. The
    /// compressed length is not known in advance, so the body goes out chunked.
    /// </summary>
    public class CompressedContent : HttpContent
    {
        private HttpContent m_OriginalContent;

        public CompressedContent(HttpContent content)
        {
            m_OriginalContent = content;

            // Only the type is carried over: the original Content-Length would be wrong here.
            Headers.ContentType = m_OriginalContent.Headers.ContentType;
            Headers.ContentEncoding.Add("gzip");
        }

        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // leaveOpen: the transport owns the request stream; disposing the gzip stream writes
            // the gzip trailer.
            using (var gzipStream = new GZipStream(stream, CompressionMode.Compress, true))
            {
                await m_OriginalContent.CopyToAsync(gzipStream);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_OriginalContent.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
