/*
 * Describes a machine record from the machine list. OSDetails turns the OS version numbers into a
 * readable name, and LastBackup turns the raw last-backup text into a display string. The other
 * classes are the list response and the request and response bodies for listing a machine's
 * snapshots and for fetching one snapshot, whose reply carries a file name.
 */
using Telmetra.Data.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Telmetra.Data.Api
{
    public class Machine
    {
        public string ID_MAC { get; set; }
        public string MachineName { get; set; }
        public string DateAdded { get; set; }
        public string CpuName { get; set; }
        public string HDDMake { get; set; }
        public int OSMajor { get; set; }
        public int OSMinor { get; set; }
        public int OSBuild { get; set; }
        public int PlatformId { get; set; }
        public int SuiteMask { get; set; }
        public int ProductType { get; set; }
        public string LastBackupDate { get; set; }
        public long BlockSize { get; set; }
        public string ClientVersion { get; set; }

        public string OSDetails
        {
            get
            {
                string os = "";

                // ProductType 1 selects the desktop names; every other value, including the 0 of a
                // missing field, selects the server names.
                if (ProductType == 1)
                {
                    // Only major and minor are compared, so every 10.0 system gets one name
                    // whatever its build; the build number is shown separately.
                    if (OSMajor == 10 && OSMinor == 0)
                    {
                        os = "Windows 10";
                    }
                    else if (OSMajor == 6 && OSMinor == 3)
                    {
                        os = "Windows 8.1";
                    }
                    else if (OSMajor == 6 && OSMinor == 2)
                    {
                        os = "Windows 8";
                    }
                    else if (OSMajor == 6 && OSMinor == 1)
                    {
                        os = "Windows 7";
                    }
                    else if (OSMajor == 6 && OSMinor == 0)
                    {
                        os = "Windows Vista";
                    }
                    else
                    {
                        os = "Unknown";
                    }
                }
                else
                {
                    if (OSMajor == 10 && OSMinor == 0)
                    {
                        os = "Windows Server 2016";
                    }
                    else if (OSMajor == 6 && OSMinor == 3)
                    {
                        os = "Windows Server 2012 R2";
                    }
                    else if (OSMajor == 6 && OSMinor == 2)
                    {
                        os = "Windows Server 2012";
                    }
                    else if (OSMajor == 6 && OSMinor == 1)
                    {
                        os = "Windows Server 2008 R2";
                    }
                    else if (OSMajor == 6 && OSMinor == 0)
                    {
                        os = "Windows Server 2008";
                    }
                    else if (OSMajor == 5 && OSMinor == 2)
                    {
                        os = "Windows Server 2003";
                    }
                    else
                    {
                        os = "Unknown Server OS";
                    }
                }

                // The build is appended even for unknown versions. For example, major 10, minor 0,
                // ProductType 3 and build 17763 give Windows Server 2016 Build 17763, and
                // all-default fields give Unknown Server OS Build 0.
                return String.Format("{0} Build {1}", os, OSBuild);
            }
        }

        public string LastBackup
        {
            get
            {
                if (LastBackupDate == null)
                {
                    return "No Backups Found";
                }

                // The last character, expected to be a UTC designator such as Z, is replaced by
                // the word UTC. The text is not parsed or converted, and an empty string makes
                // Substring throw ArgumentOutOfRangeException.
                string localBackupTime = String.Format("{0} UTC", LastBackupDate.Substring(0, LastBackupDate.Length - 1));

                return localBackupTime;
            }
        }
    }

    public class MachineListResp : GenericResponse
    {
        public List<Machine> Machines { get; set; }
    }

    public class GetSnapshotsReq
    {
        public string ID_MAC { get; set; }
    }

    public class GetSnapshotReq
    {
        public string ID_MAC { get; set; }
        public string ID_BACKUP { get; set; }
    }

    public class GetSnapshotResp : GenericResponse
    {
        public string FileName { get; set; }
    }
}
