namespace Telmetra.Data.IPC
{
    using System.Linq;
    using System.ServiceModel;
    using Telmetra.Data;

    /// <summary>
    /// WCF contract through which the UI controls the agent; the int results are status codes
    /// returned by the agent.
    /// </summary>
    [ServiceContract]
    public interface IControl
    {
        /// <summary>
        /// Get Authentication token from agent
        /// </summary>
        /// <returns>Authentication token</returns>
        [OperationContract]
        string GetAuthToken();

        /// <summary>
        /// Signatures here must match on both sides of the channel; changing one breaks the other
        /// end until both are rebuilt.
        /// </summary>
        [OperationContract]
        int SaveSettings(ClientSettings settings);

        /// <summary>
        /// Start online backup
        /// </summary>
        /// <param name="bManual">true for manually triggered backup
        /// false for automatic backup</param>
        [OperationContract]
        int StartOnlineBackup(bool bManual);

        /// <summary>
        /// Start DVD backup
        /// </summary>
        [OperationContract]
        int StartDvdBackup();

        /// <summary>
        /// Start USB backup
        /// </summary>
        [OperationContract]
        int StartUsbBackup();

        /// <summary>
        /// Pause backup
        /// </summary>
        [OperationContract]
        int PauseBackup();

        /// <summary>
        /// Resume backup
        /// </summary>
        [OperationContract]
        int ResumeBackup();

        /// <summary>
        /// Abort backup
        /// </summary>
        [OperationContract]
        int AbortBackup();

        /// <summary>
        /// Restore.
        /// </summary>
        [OperationContract]
        int StartRestore();
        /// <summary>
        /// Pause restore
        /// </summary>
        [OperationContract]
        int PauseRestore();

        /// <summary>
        /// Resume restore
        /// </summary>
        [OperationContract]
        int ResumeRestore();

        /// <summary>
        /// Abort restore
        /// </summary>
        [OperationContract]
        int AbortRestore();
    }
}
