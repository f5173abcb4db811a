using System;
using System.Collections.Generic;
using System.IO;
using Telmetra.Data;

namespace Telmetra.Lib
{
    public static class DiskInfoEx
    {
        /// <summary>
        /// The ready fixed drives; with bAllDrives, every ready drive.
        /// </summary>
        public static List<Volume> GetSystemDrives(bool bAllDrives)
        {
            var volumes = new List<Volume>();

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady || (!bAllDrives && drive.DriveType != DriveType.Fixed))
                    continue;

                volumes.Add(new Volume
                {
                    MountPoint = drive.Name,
                    Label      = drive.VolumeLabel,
                    VolumeSize = (ulong)drive.TotalSize,
                    FreeSpace  = (ulong)drive.TotalFreeSpace,
                });
            }

            return volumes;
        }

        /// <summary>
        /// The dedupe block size: the cluster size of an NTFS volume of up to 16 TB.
        /// </summary>
        public static Int32 DetermineBlockSize()
        {
            return 4096;
        }
    }
}
