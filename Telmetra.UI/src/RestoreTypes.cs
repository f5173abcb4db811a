namespace Telmetra.UI
{
    /// <summary>
    /// What a row of the restore grid stands for.
    /// </summary>
    public enum EntryType
    {
        File,
        Folder
    }

    /// <summary>
    /// The RestoreWindow's events to MainWindow; the parameter is the restore destination for
    /// RunRestore (null or empty for the original location) and empty for the others.
    /// </summary>
    public delegate void RestEventDelegate(string param);
}
