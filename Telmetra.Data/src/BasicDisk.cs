/*
 * Holds one disk's number, make, model, size, selection flag and bus type, and offers a display
 * string for the size.
 */
namespace Telmetra.Data
{
    public class BasicDisk
    {
        public bool Selected { get; set; }
        public int DiskNumber { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public ulong Size { get; set; }
        /// <summary>
        /// Formatter.FormatSize recomputes this on every read, so it always follows the current
        /// Size.
        /// </summary>
        public string FormatedSize
        {
            get
            {
                return Formatter.FormatSize(this.Size);
            }
        }

        /// <summary>
        /// Bus kinds with explicit codes. t1394 has a leading letter because a C# identifier cannot
        /// start with a digit.
        /// </summary>
        public enum BusType
        {
            Unknown = 0x00,
            Scsi = 0x01,
            Atapi = 0x02,
            Ata = 0x03,
            t1394 = 0x04,
            Ssa = 0x05,
            Fibre = 0x06,
            Usb = 0x07,
            RAID = 0x08,
            iScsi = 0x09,
            Sas = 0x0A,
            Sata = 0x0B,
            Sd = 0x0C,
            Mmc = 0x0D,
            Virtual = 0x0E,
            FileBackedVirtual = 0x0F,
            Max = 0x10,
            MaxReserved = 0x7F
        }

        public BusType DeviceBusType { get; set; }
    }
}
