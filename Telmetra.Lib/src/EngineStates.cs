namespace Telmetra.Lib
{
	public enum EngineStates
	{
		/// <summary>
		/// Each program names the states in its own way; names of one state share its value.
		/// Idle is zero, so zeroed shared memory reads as idle.
		/// </summary>
		Off					=  0,
		Idle				= Off,
		Inactive			= Off,
		NONE				= Off,
		INIT				=  1,
		InitializePending	= INIT,
		StartPending		=  2,
		Converting			=  3,
		RUNNING				=  4,
		Backup				= RUNNING,
		Backup_Running		= RUNNING,
		Scanning			=  5,
		ES_STATE_SCANNING	= Scanning,
		ZipCheck			=  6,
		UPDATING			=  7,
		Restoring			=  8,
		EngineState_Restoring	= Restoring,
		EXITING				=  9,
		DISABLED			= 10,
		Disabled			= DISABLED,
		PendingDisable		= 11,
	}
}
