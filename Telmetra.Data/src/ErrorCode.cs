/*
 * Defines one set of integer result codes where zero means success, positive values run
 * consecutively from 1 to 38, and negative values sit in separate sparse groups.
 */
namespace Telmetra.Data
{
    /// <summary>
    /// Because SUCCESS is 0, default(ErrorCode), such as an unassigned field or a new array
    /// element, reads as SUCCESS rather than as a failure.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Numbers are set explicitly, so reordering members keeps their values, but changing a
        /// number changes what any stored or exchanged integer maps to.
        /// </summary>
        PhysicalDiskDoesNotExist            = -1000,
        FailedToCreateTemporaryFile         = -999,
        FAILED_GENERATING_REG_REQUEST       = -100,
        SYSTEM_EXCEPTION                    = -3,
        UNKNOWN                             = -2,
        SUCCESS                             = 0,
        /// <summary>
        /// Positive codes are consecutive, so a new code belongs after 38 to keep the run unbroken;
        /// an integer matching no listed value still casts to ErrorCode without error.
        /// </summary>
        USER_ALREADY_EXISTS                 = 1,
        INSUFFICIENT_INPUT                  = 2,
        INVALID_ACTIVATION_CODE             = 3,
        ERROR_EXPIRE_CODE                   = 4,
        USER_BLOCKED                        = 5,
        USER_NOT_ACTIVATED                  = 6,
        USERNAME_PASSWORD_MISMATCH          = 7,
        USER_NOT_EXIST                      = 8,
        SYSTEM_ERROR                        = 9,
        INVALID_LICESE_KEY                  = 10,
        TRIAL_LIMIT_EXCEEDED                = 11,
        MACHINES_LIMIT_EXCEEDED             = 12,
        STORE_NOT_AVAILABLE                 = 13,
        UNAUTHORIZE_ASSESS                  = 14,
        LICENSE_EXPIRED                     = 15,
        BACKUP_ALREADY_RUNNING              = 16,
        SUBBACKUP_ALREADY_RUNNING           = 17,
        ALREADY_HAVE_TRIAL                  = 18,
        FILE_NOT_FOUND                      = 19,
        CORRUPT_DATA_RECEIVED               = 20,
        NO_LICENSES                         = 21,
        MACHINE_ALREADY_SYNCING             = 22,
        TEAMPLTE_STORE_NOT_AVAILABLE        = 23,
        STORE_OFFLINE                       = 24,
        TEMPLATE_ALREADY_EXISTS             = 25,
        TEMPLATE_NOT_FOUND                  = 26,
        STORES_NOT_AVAILABLE                = 27,
        COMMAND_ALREAY_EXISTS_AND_NOT_FETCHED = 28,
        NO_BACKUP_FOUND                     = 29,
        NO_BACKUPSUB_FOUND                  = 30,
        SESSION_ALREADYSYNCING              = 31,
        SUB_SESSION_ALREADYSYNCING          = 32,
        NUMTBAS_RECEIVEDTBAS_NOT_MATCHED    = 33,
        SYNC_STATUS_NOT_ALLOWED_HERE        = 34,
        RECOVERY_SESSION_NOT_FOUND          = 35,
        RECOVERY_SESSION_NOT_FINISHING      = 36,
        COMMAND_NOT_FOUND                   = 37,
        RECOVERY_SESSION_ALREAY_RUNNING     = 38,
    }
}
