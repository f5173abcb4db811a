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
	}
}
