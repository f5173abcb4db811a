namespace Telmetra.Tray
{
    /// <summary>
    /// The answers of IControl.StartOnlineBackup that the tray tells apart: the service's
    /// CuiErrors numbers.
    /// </summary>
    public enum OnlineBackupStartRetVal
    {
        Success = 0,
        ConnectFailed = -11001,
        LicenseInvalid = -11002,
    }
}
