/*
 * Holds one volume's name with its file count and restore size.
 */
using System.Management;
using Data = Telmetra.Data;

namespace Telmetra.UI
{
    class VolumeRestSize
    {        
        public int NumFiles;
        public long RestoreSize;
        public string Volume;
    }

}
