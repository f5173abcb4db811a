/*
 * Holds progress figures as plain public fields. They count active downloads, parts and files in
 * several states, with a speed string and the time spent and time left.
 */
using System;

namespace Telmetra.Data
{
    public class Diags
    {
        public int ActiveDownloads;
        public string DownloadSpeed;
        public int PartsTotal;
        public int PartsRemaining;
        public int PartsReceived;
        public int PartsFaulty;
        public int PartsCopied;
        public int FilesTotal;
        public int FilesRemaining;
        public int FilesCopied;
        public int FilesNotFound;
        public int FilesReceived;
        public int FilesReceiving;

        public int LastRespPartCount;

        public TimeSpan TimeSpent;
        public TimeSpan TimeLeft;
    }
}
