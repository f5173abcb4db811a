/*
 * Names the stages a file-copying worker thread moves through, from inactive to finished.
 */
namespace Telmetra.Data
{
    public enum CopyThreadState
    {
        NotActive = 0,
        Starting,
        WaitingIdle,
        AcquiringMutex,
        ZeroDownloadsSleep,
        CopyingFile,
        Finished,
    }
}
