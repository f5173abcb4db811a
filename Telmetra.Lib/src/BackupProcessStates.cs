namespace Telmetra.Lib
{
	public enum BackupProcessStates
	{
		/// <summary>
		/// Each program names the states in its own way; names of one state share its value.
		/// Idle is zero, so zeroed shared memory reads as idle. Error is the end of a failed
		/// backup (FATAL_ERROR); ERROR is a failure that the backup goes on after.
		/// </summary>
		Off						=  0,
		None					= Off,
		NONE					= Off,
		STARTING				=  1,
		BP_STATE_AUTHENTICATING	=  2,
		LOAD_DB					=  3,
		VSS_CREATE				=  4,
		BP_STATE_PREPARING		= VSS_CREATE,
		CHECK_FILES				=  5,
		BP_STATE_SCANNING		= CHECK_FILES,
		CHECK_FILES_DONE		=  6,
		WRITE_FP				=  7,
		WRITE_MP				=  8,
		VSS_CLOSE				=  9,
		SAVE_DB					= 10,
		SNAPSHOT_PREPARE		= 11,
		SNAPSHOT_SUPER			= 12,
		BACKUP_STAGE_UPLOAD_SNAPSHOT	= SNAPSHOT_SUPER,
		SNAPSHOT_CLOSE			= 13,
		UPLOADING_FINAL			= 14,
		PAUSING					= 15,
		Pausing					= PAUSING,
		PendingPause			= PAUSING,
		PAUSED					= 16,
		Paused					= PAUSED,
		PauseInProgress			= PAUSED,
		PendingResume			= 17,
		ABORTING				= 18,
		Aborting				= ABORTING,
		PendingStop				= ABORTING,
		FINISHED				= 19,
		Finished				= FINISHED,
		Completed				= FINISHED,
		BackingUpEnded			= FINISHED,
		FINISHED_NO_NEW			= 20,
		Aborted					= 21,
		AbortEnded				= Aborted,
		ERROR					= 22,
		FATAL_ERROR				= 23,
		Error					= FATAL_ERROR,
		ErrorEnded				= FATAL_ERROR,
		DISABLED				= 24,
	}
}
