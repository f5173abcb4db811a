/*
 * Holds plain data records for backup sessions, sub-sessions and archives, plus a model of USB
 * drives and the WMI lookup that fills it. UsbDrive.EnumUsbDrives walks from each Win32_DiskDrive
 * to its partitions and then to their logical disks. It builds one UsbDrive per qualifying disk,
 * with one UsbPartition per logical disk found. ToString and Details only format values already
 * filled in, so Name, Size and Partitions must be set first, either by EnumUsbDrives or by the
 * caller.
 */
using System;

using System.ServiceModel;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telmetra.Data
{
    /// <summary>
    /// Field holder whose members match the Archives table built by SyncDbV2.CreateDb; in that
    /// table the sub-session column is named SubSessionId.
    /// </summary>
    public class BackupArchive
    {
        public long Id;
        public string SubSession;
        public string Name;
        public long Size;
        public ArchStatus Status;
    }

    public class BackupSession
    {
        public string Id;
        public long StartTime;
        public long StartSeq;
        public long EndTime;
        public long EndSeq;
        public string Code;
        public SessionStatus Status;
        public long ActiveTime;
        public long InActiveTime;
    }

    public class BackupSubSession
    {
        public string Id;
        public string Session;
        public long StartSeq;
        public long EndSeq;
        public SessionStatus Status;
        public long NumArch;
        public long ArchSize;
        public long ArchSent;
        public long ArchReceived;
        public long ArchSynced;
    }

    public class UsbPartition
    {
        public int Number;
        public string MountPoint;
        public string VolumeName;
        public string FileSystem;
        public ulong Size;
        public ulong FreeSpace;
    }

    public class UsbDrive
    {
        /// <summary>
        /// Partitions starts as an empty list, so Details can read Count and EnumUsbDrives can call
        /// Add without a null check.
        /// </summary>
        public UsbDrive()
        {
            Partitions = new List<UsbPartition>();
        }

        public string Name;
        public ulong Size;
        public List<UsbPartition> Partitions;

        public override string ToString()
        {
            return string.Format("{0} {1}", Name, Formatter.FormatSize(Size));
        }

        /// <summary>
        /// Builds multi-line text: the name, the size, a partition count, then one line per
        /// partition, each ending in a newline. For example, a drive with two partitions gives five
        /// lines.
        /// </summary>
        public string Details
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendFormat("{0}\n{1}\n", Name, Formatter.FormatSize(Size));
                sb.AppendFormat("Partitions: {0}\n", Partitions.Count);

                foreach (UsbPartition part in Partitions)
                {
                    sb.AppendFormat("{0} ({1}) {2} {3}/{4} Free\n", part.VolumeName, part.MountPoint,
                        part.FileSystem, Formatter.FormatSize(part.FreeSpace), Formatter.FormatSize(part.Size));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns a list instead of throwing. A failure while reading one disk's partitions drops
        /// only that disk. A failure in the outer drive loop stops the walk and returns the drives
        /// gathered so far, which may be an empty list.
        /// </summary>
        public static List<UsbDrive> EnumUsbDrives()
        {
            List<UsbDrive> usbDrives = new List<UsbDrive>();

            try
            {
                using System.Management.ManagementObjectSearcher hddSearcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                using var hardDisks = hddSearcher.Get();

                foreach (var hdd in hardDisks)
                {
                    object obj;
                    string hddCaption;
                    string hddIntType;
                    string hddMedType;
                    string hddDeviceId;

                    // A disk missing any of Caption, DeviceID, InterfaceType or MediaType is
                    // skipped, since each one is needed to filter or name it.
                    obj = hdd.GetPropertyValue("Caption");
                    if(obj == null)
                    {
                        continue;
                    }

                    hddCaption = obj.ToString();

                    obj = hdd.GetPropertyValue("DeviceID");
                    if (obj == null)
                    {
                        continue;
                    }

                    hddDeviceId = obj.ToString();

                    obj = hdd.GetPropertyValue("InterfaceType");
                    if (obj == null)
                    {
                        continue;
                    }

                    hddIntType = obj.ToString();

                    obj = hdd.GetPropertyValue("MediaType");
                    if (obj == null)
                    {
                        continue;
                    }

                    hddMedType = obj.ToString();

                    // Is USB? (interface and media)
                    if (hddIntType != "USB")
                    {
                        continue;
                    }

                    // Keeps only USB disks whose media type mentions an external or a fixed hard
                    // disk; any other USB media type is skipped.
                    if (!hddMedType.Contains("External hard disk") && !hddMedType.Contains("Fixed hard disk"))
                    {
                        continue;
                    }

                    // Get partitions
                    hddDeviceId = hddDeviceId.Replace("\\", "\\\\");

                    // Get disk partitions
                    string qryDiskPartition = String.Format(
                        @"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID=""{0}""}} WHERE AssocClass = Win32_DiskDriveToDiskPartition",
                        hddDeviceId);

                    // The partition query built above doubles every backslash in the DeviceID,
                    // because a WQL string literal treats a backslash as an escape. For example,
                    // \\.\PHYSICALDRIVE1 is written as \\\\.\\PHYSICALDRIVE1.
                    UsbDrive usbDrive = new UsbDrive();
                    usbDrive.Name = hddCaption;

                    obj = hdd.GetPropertyValue("Size");
                    // Size arrives from WMI as a boxed unsigned 64-bit value, so it is cast
                    // directly. A null value throws into the outer catch, which ends the
                    // enumeration with the drives found so far.
                    usbDrive.Size = (ulong)obj;

                    try
                    {
                        using var diskPartSearcher = new System.Management.ManagementObjectSearcher(qryDiskPartition);
                        using var diskPartMOC = diskPartSearcher.Get();

                        foreach (var diskPart in diskPartMOC)
                        {
                            // A partition without a DeviceID cannot be used in the next
                            // association query, so it is skipped.
                            obj = diskPart.GetPropertyValue("DeviceID");
                            if (obj == null)
                            {
                                continue;
                            }

                            // Get logical disks
                            string qryPartitionVolume = String.Format(
                                    @"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID=""{0}""}} WHERE AssocClass = Win32_LogicalDiskToPartition",
                                    obj.ToString());


                            using var partVolSearcher = new System.Management.ManagementObjectSearcher(qryPartitionVolume);
                            using var partVolMOC = partVolSearcher.Get();

                            // Each logical disk tied to the partition becomes one UsbPartition.
                            // Its DeviceID is a drive letter such as E:, and that letter is used
                            // as the mount point.
                            foreach (var partVol in partVolMOC)
                            {
                                obj = partVol.GetPropertyValue("DeviceID");
                                if (obj == null)
                                {
                                    continue;
                                }

                                UsbPartition part = new UsbPartition();
                                part.MountPoint = obj.ToString();

                                obj = partVol.GetPropertyValue("FreeSpace");
                                // FreeSpace and Size are cast directly like the disk size.
                                // VolumeName is the only value read with ?., so a null label stays
                                // null.
                                part.FreeSpace = (ulong)obj;

                                obj = partVol.GetPropertyValue("Size");
                                part.Size = (ulong)obj;

                                obj = partVol.GetPropertyValue("VolumeName");
                                part.VolumeName = obj?.ToString();

                                usbDrive.Partitions.Add(part);
                            }
                        }

                        // Disks whose partitions yield no logical disk are left out of the result.
                        if (usbDrive.Partitions.Count > 0)
                        {
                            // We got one
                            usbDrives.Add(usbDrive);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return usbDrives;
        }        
    }

}
