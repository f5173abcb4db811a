/*
 * Holds sixteen public counters, all starting at zero, with no methods; most come as a total
 * paired with a matching Done field.
 */
namespace Telmetra.Backup
{
    class LocalStats
    {
        public long i6FilesToWrite = 0;
        public long i6FilesToWriteDone = 0;
        public long i6FilesToWriteSize = 0;
        public long i6FilesToWriteSizeDone = 0;
        public long i6TotalFiles = 0;
        public long i6TotalSize = 0;
        public long i6TotalFilesDone = 0;
        public long i6TotalSizeDone = 0;
        public long i6NewFiles = 0;
        public long i6NewFilesDone = 0;
        public long i6NewSize = 0;
        public long i6NewSizeDone = 0;
        public long i6SkippedSize = 0;
        public int iNumFilesSkipped = 0;
        public int iNumFilesSkippedSec = 0;
        public long i6MaxFileSize = 0;
    
    }
}
