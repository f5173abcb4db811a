/*
 * Declares callback signatures for reporting a download's progress and its completion.
 */
using Newtonsoft.Json;

namespace Telmetra.Data.Api
{
    public delegate void DownloadProgressDelegate(long? totalSize, long sizeDone, int percentProg);
    public delegate void DownloadCompletedDelegate(FilePart part, object error);
}
