namespace Telmetra.Data.WebApi
{
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;

    #region Common Delegates
    public delegate void UploadProgressDelegate(long totalSize, long sizeDone);
    /// <summary>
    /// totalSize is nullable because the server may not report the length; percentProg comes from
    /// the progress handler.
    /// </summary>
    public delegate void DownloadProgressDelegate(long? totalSize, long sizeDone, int percentProg);

    public delegate void DownloadCompletedDelegate(FilePart part, object error);

    public delegate void MachineRegCompleted(MachineRegistrationResp resp);

    /// <summary>
    ///  Archive progress is a delegate to notify user about the progress
    /// </summary>
    /// <param name="fileId">File,</param>
    /// <param name="bytesTransferred">Bytes transferred of the file</param>
    /// <param name="totalBytes">Total bytes of the file</param>
    public delegate void ArchiveProgress(
        string fileId,
        long bytesTransferred,
        long? totalBytes
    );


    public delegate void SendProgressDelegate(UploadItem archItem);

    // Embedded interfaces

    public interface IArchProg
    {
        /// <summary>
        /// Progress callback for a single archive slot; state is passed as a plain int.
        /// </summary>
        void ArchProgUpdate(int slot, int size, int transferred, int state);
    }

    public interface ISnapshotProg
    {
        void SnpProgUpdate(int szSent);
    }

    #endregion Common Delegates

    #region Enumerations

    public enum UploaderState { None, Idle, Busy, Finished };

    #endregion Enumerations

    // Represents the OnArchiveSendCompleted event
    public delegate void ArchiveSendResult(UploadItem uploadArch, GenericResponse result);

    #region Error Codes
    /// <summary>
    /// Values below zero are client-side errors and values from 0 up are API result codes; the
    /// numbers cross process and network boundaries, so existing ones must not change.
    /// </summary>
    public enum ErrorCodes
    {
        /* UNKNOWN.  This return value indicates that the error status has not been set. */
        BKERR_UNKNOWN = -3000,

        /* INVALID_LICENSE.  This return value indicates that the activation of the license is failed. */
        BKERR_INVAID_LIC = -2999,

        /* FAILED_TO_OPEN_SYNCDB.  This return value indicates that the sync filesystem db file is not opened successfully. */
        BKERR_FAILED_TO_OPEN_SYNCDB = -2998,

        /* FAILED_TO_INIT_STAGE_WRITER.  This return value indicates that initializing the writer object (Boost serialize) is failed */
        BKERR_FAILED_TO_INIT_STAGE_WRITER = -2997,

        /* FAILED_TO_OPEN_CLIENT_DB.  This return value indicates that error opening client DB. */
        BKERR_ERROR_OPENING_CLIENT_DB = -2996,

        /* FAILED_TO_OPEN_SNAPSHOT_DB.  This return value indicates that error opening snapshot DB. */
        BKERR_ERROR_OPENING_SNAPSHOT_DB = -2995,


        /// <summary>
        /// Client and session errors sit in a separate negative band apart from the BKERR range
        /// starting at -3000.
        /// </summary>
        BackupOtherError = -2000,
        UnableToOpenSessionDb = -1999,
        FAILED_GENERATING_REG_REQUEST = -100,
        API_ERROR = -5,
        UPLOAD_ERROR = -4,
        SYSTEM_EXCEPTION = -3,
        UNKNOWN = -2,
        SUCCESS = 0,
        USER_ALREADY_EXISTS = 1,
        INSUFFICIENT_INPUT = 2,
        INVALID_ACTIVATION_CODE = 3,
        ERROR_EXPIRE_CODE = 4,
        USER_BLOCKED = 5,
        USER_NOT_ACTIVATED = 6,
        USERNAME_PASSWORD_MISMATCH = 7,
        CURRENT_PASSWORD_MISMATCH = 8,
        USER_NOT_EXIST = 9,
        CAPTCHA_MISMATCH = 10,
        SYSTEM_ERROR = 11,
        DUPLICATE_KEY = 12,
        NO_MACHINES = 13,
        INVALID_LICESE_KEY = 14,
        TRIAL_LIMIT_EXCEEDED = 15,
        MACHINES_LIMIT_EXCEEDED = 16,
        STORE_NOT_AVAILABLE = 17,
        UNAUTHORIZED_ACCESS = 18,
        LICENSE_EXPIRED = 19,
        BACKUP_ALREADY_RUNNING = 20,
        SUBBACKUP_ALREADY_RUNNING = 21,
        ALREADY_HAVE_TRIAL = 22,
        FILE_NOT_FOUND = 23,
        CORRUPT_DATA_RECEIVED = 24,
        NO_LICENSES = 25,
        MACHINE_ALREADY_SYNCING = 26,
        TEAMPLTE_STORE_NOT_AVAILABLE = 27,
        STORE_OFFLINE = 28,
        TEMPLATE_ALREADY_EXISTS = 29,
        TEMPLATE_NOT_FOUND = 30,
        STORES_NOT_AVAILABLE = 31,
        COMMAND_ALREADY_EXISTS_AND_NOT_FETCHED = 32,
        NO_BACKUP_FOUND = 33,
        NO_BACKUPSUB_FOUND = 34,
        SESSION_ALREADYSYNCING = 35,
        SUB_SESSION_ALREADYSYNCING = 36,
        NUMTBAS_RECEIVEDTBAS_NOT_MATCHED = 37,
        SYNC_STATUS_NOT_ALLOWED_HERE = 38,
        SNAPSHOT_NOT_FOUND = 39,
        RECOVERY_SESSION_NOT_FOUND = 40,
        RECOVERY_SESSION_NOT_FINISHING = 41,
        COMMAND_NOT_FOUND = 42,
        RECOVERY_SESSION_ALREAY_RUNNING = 43,
        DEVICE_IS_BLOCKED = 44,
        DEVICE_NOT_AUTHORIZED = 45,
        DEVICE_NOT_AUTHENTICATED = 46,
        DEVICE_NOT_FOUND = 47,
        WAITING_FOR_AUTHORIZATION = 48,
        AUTHORIZATION_EXPIRED = 49,
        AUTHORIZATION_ACCEPT = 50,
        AUTHORIZATION_REJECT = 51,
        OPTION_NOT_FOUND = 52,
        PRICE_ALREADY_EXISTS = 53,
        
        COUPONCODE_ALREADY_EXISTS = 54,
        COUPON_NOT_FOUND = 55,
        COUPON_EXPIRED = 56,
        INVALID_PERCENTAGE = 57,
        
        /// <summary>
        /// Restore session codes follow on directly after the coupon codes; new codes go at the end
        /// so no existing value moves.
        /// </summary>
        RESTORE_SESSION_NOT_FOUND = 58,
        RESTORE_SESSION_NOT_FINISHING = 59,
        RESTORE_SESSION_ALREADY_RUNNING = 60,
        
        ERROR_CRITICAL_OS_FILES_SKIPPED = 61,
        ERROR_CRITICAL_FILES_SKIPPED = 62,
        ERROR_CREATING_SNAPSHOT = 63,
        DiskSpace = 64,

        /// <summary>
        /// Names of the codes above as other parts of the client use them.
        /// </summary>
        NoError = SUCCESS,
        SESSION_NOT_STARTAED = BKERR_INVAID_LIC,
        LicenseInvalid = BKERR_INVAID_LIC,
        BACKUP_FAILED = BKERR_ERROR_OPENING_CLIENT_DB,
        OnlineBackupErrorWriting = BKERR_FAILED_TO_INIT_STAGE_WRITER,
        DB_NOT_OPENED = UnableToOpenSessionDb,
        InvalidParameters = INSUFFICIENT_INPUT,
        InvalidLicense = INVALID_LICESE_KEY,
        StorageException = STORE_NOT_AVAILABLE,
        ExpiredLicense = LICENSE_EXPIRED,
        BACKUP_IN_PROGRESS = BACKUP_ALREADY_RUNNING,
        SESSION_ALREADY_STARTAED = SESSION_ALREADYSYNCING,
        OsSkipped = ERROR_CRITICAL_OS_FILES_SKIPPED,
        SomeSkipped = ERROR_CRITICAL_FILES_SKIPPED,
    }
    #endregion Error Codes
}
