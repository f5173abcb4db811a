/*
 * Enumerates the stages of a restore run, numbered consecutively from NotActive at 0 to Finished
 * at 13.
 */
namespace Telmetra.Data
{
    public enum RestoreThreadState
    {
        /// <summary>
        /// Being 0, NotActive is the default value of an unset RestoreThreadState.
        /// </summary>
        NotActive = 0,
        Initializing = 1,
        PreparingDrives = 2,
        InitializingConfig = 3,
        RequestingRecoverySession = 4,
        RetrievingSecurityBlocks = 5,
        PreparingListOfFiles = 6,
        StartingFileAssembly = 7,
        RunningFileAssembly = 8,
        RequestingEndSession = 9,
        RestoringForlderMeta = 10,
        SetupingBootLoaders = 11,
        Finishing = 12,
        Finished = 13
    }
}
