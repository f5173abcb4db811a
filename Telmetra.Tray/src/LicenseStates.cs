namespace Telmetra.Tray
{
    /// <summary>
    /// The licence as CheckLicenseStatus sees it; None (no expiry stored) is the zero a new form
    /// starts with.
    /// </summary>
    public enum LicenseStates
    {
        None,
        Normal,
        ExpiringSoon,
        Expired,
    }
}
