namespace Telmetra.Service
{
	/// <summary>
	/// Return codes of the IControl calls. The window and the tray test 0 and the three licence
	/// and authentication codes; any other code they show as a plain failure.
	/// </summary>
	public enum CuiErrors
	{
		CUI_ERROR_OK = 0,
		CUI_ERROR_FAIL = -11000,
		CUI_ERROR_LICENSE_NOT_PRESENT = -11001,
		CUI_ERROR_LICENSE_NOT_VALID = -11002,
		CUI_ERROR_AUTH_FAILED = -11003,
		CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS = -11004,
	}

	/// <summary>
	/// Bits of m_ReportingFlags: a message that is logged or issued once until its flag is cleared.
	/// </summary>
	enum ReportingFlag : uint
	{
		AutoBackupNotEnabled = 0x1,
		AutoBackupRunning = 0x2,
		BackupDiscriptionNotEnoughSpace = 0x4,
	}

	/// <summary>
	/// UploadManager's thread has stopped.
	/// </summary>
	delegate void UploadManagerStopped();

	/// <summary>
	/// The uploads have been cut off since <paramref name="since"/>, a Unix time.
	/// </summary>
	delegate void DisconnectTimeout(long since);
}
