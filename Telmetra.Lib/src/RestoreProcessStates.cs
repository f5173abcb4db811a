namespace Telmetra.Lib
{
	public enum RestoreProcessStates
	{
		/// <summary>
		/// Unknown sits below zero, so a default zero value reads as None.
		/// </summary>
		Unknown				= -1,
		None					=  0,
		Initializing			=  1,
		RequestingRestoreSession	=  2,
		Restoring				=  3,
		RestoringFile			=  4,
		Paused					=  5,
		Finishing				=  6,
		Finished				=  7,
		SendingListOfFiles		=  8,
		Error					=  9,
		NothingToRestore		= 10,

		// The names that the service, the engine and the window use; names of one state share
		// its value. Requesting_Restore_Details has no other name.
		Off						= None,
		Idle					= None,
		RestoreProcess_Starting		= Initializing,
		Trying_Restore_Start		= Initializing,
		RestoreProcess_InProgress	= RequestingRestoreSession,
		Getting_List_Of_Files_To_Restore	= RequestingRestoreSession,
		RestoreProcess_InitComplete	= SendingListOfFiles,
		Sending_File_List_To_Telmetra	= SendingListOfFiles,
		RestoreProcess_FileTransfer	= Restoring,
		Restoring_List_Of_Files		= Restoring,
		RestoreProcess_FilesReceived	= Finished,
		Restore_Completed			= Finished,
		RestoreProcess_NoChanges	= NothingToRestore,
		Restore_Nothing_To_Restore	= NothingToRestore,
		RestoreProcess_Failed		= Error,
		Error_Cannot_Send_Selections	= Error,
		Requesting_Restore_Details	= 11,
	}
}
