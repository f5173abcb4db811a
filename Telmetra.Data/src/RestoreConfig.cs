/*
 * Holds the settings a restore needs: database paths, machine, snapshot and system disks, and a
 * volume mapping. It persists them through the shared serializer. The dictionary is marked
 * XmlIgnore, so Save copies it into a list of key/value entries and Load rebuilds the dictionary
 * from that list.
 */
using System.Collections.Generic;
using System.Linq;
using Telmetra.Data.Api;
using System.Xml.Serialization;

namespace Telmetra.Data
{
    public class RestoreConfig
    {
        public string SnapshotDbPath { get; set; }
        public string RecoveryDbPath { get; set; }

        public Api.Machine Machine { get; set; }

        public List<Disk> SnapshotDisks { get; set; }
        public List<BasicDisk> SystemDisks { get; set; }

        [XmlIgnore]
        public Dictionary<string, string> VolumeMapping;
        public List<StringDictionary> VolMappingDict { get; set; }

        public void Save(string pathName)
        {
            // A fresh copy is serialized, so this instance's VolMappingDict is left as it was.
            // VolumeMapping must be non-null here because Select is called on it.
            Serializers.Serialize(new RestoreConfig()
            {
                SnapshotDbPath = this.SnapshotDbPath,
                RecoveryDbPath = this.RecoveryDbPath,
                SnapshotDisks = this.SnapshotDisks,
                SystemDisks = this.SystemDisks,
                VolumeMapping = this.VolumeMapping,
                Machine = this.Machine,
                VolMappingDict = this.VolumeMapping.Select(kv => new StringDictionary() { key = kv.Key, value = kv.Value }).ToList()
            }, pathName);
        }


        public static RestoreConfig Load(string pathName)
        {
            RestoreConfig c = Serializers.Deserialize<RestoreConfig>(pathName);
            // A null list or a duplicate key makes ToDictionary throw. After the copy the list is
            // cleared, so only the dictionary carries the mapping.
            c.VolumeMapping = c.VolMappingDict.ToDictionary(i => i.key, i => i.value);
            c.VolMappingDict = null;

            return c;
        }
    }
}
