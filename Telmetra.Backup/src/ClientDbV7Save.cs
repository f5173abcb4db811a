using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Telmetra.Data;

namespace Telmetra.Backup
{
    sealed partial class ClientDbV7
    {
        /// <summary>
        /// The block table of a block hash: its first two bytes, little-endian, modulo the 521
        /// tables BL000 to BL520.
        /// </summary>
        unsafe public static int GetBlockTableIndex(byte* blockHash)
        {
            return (blockHash[0] | (blockHash[1] << 8)) % 521;
        }

        /// <summary>
        /// Writes the folders queued by GetPathID and UpdatePath: new ones are inserted with their
        /// own id, modified ones get their time and sec hash. Saved folders count as unchanged, so
        /// a later UpdatePath queues them again.
        /// </summary>
        void SavePaths()
        {
            if (m_NewPaths.Count == 0)
                return;

            BeginTransaction();
            foreach (FSItem p in m_NewPaths)
            {
                string sql = (p.Status == FSItemStatus.New) ?
                    "INSERT INTO Paths (Id, Name, LastTime, SecHash) VALUES(@id, @name, @lastTime, @secHash)" :
                    "UPDATE Paths SET LastTime=@lastTime, SecHash=@secHash WHERE Id=@id";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
                {
                    cmd.Parameters.AddWithValue("@id", p.PathId);
                    cmd.Parameters.AddWithValue("@name", p.Name);
                    cmd.Parameters.AddWithValue("@lastTime", p.LastTime);
                    cmd.Parameters.AddWithValue("@secHash", p.SecHash);
                    cmd.ExecuteNonQuery();
                }
                p.Status = FSItemStatus.Unchanged;
            }
            EndTransaction();
            m_NewPaths.Clear();
        }

        /// <summary>
        /// The dedupe store of the earlier version, read only; null when there is none.
        /// </summary>
        static SQLiteConnection OpenV6Db()
        {
            string dbFile = PathUtils.TelmetraDbFile;
            if (!File.Exists(dbFile))
                return null;

            var conn = new SQLiteConnection(string.Format("data source=\"{0}\";Version=3;Read Only=True;", dbFile));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Rows of one table of the earlier store as (hash, size); none when the store or the
        /// table is missing.
        /// </summary>
        static List<Tuple<byte[], long>> ReadV6Table(string table)
        {
            var rows = new List<Tuple<byte[], long>>();
            using (SQLiteConnection conn = OpenV6Db())
            {
                if (conn == null)
                    return rows;
                try
                {
                    using (var cmd = new SQLiteCommand(string.Format("SELECT Hash, Size FROM {0}", table), conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            rows.Add(Tuple.Create((byte[])reader["Hash"], Convert.ToInt64(reader["Size"])));
                    }
                }
                catch (SQLiteException)
                {
                }
            }
            return rows;
        }

        /// <summary>
        /// The earlier store's FileStore(Hash, Size) into FileStore.
        /// </summary>
        void MigrateV6FileStore()
        {
            BeginTransaction();
            foreach (var row in ReadV6Table("FileStore"))
                AddFileWithHash(new FSItem { FileHash = row.Item1, Size = row.Item2 });
            EndTransaction();
        }

        /// <summary>
        /// The earlier store's Security(Hash, Size) into SecStore.
        /// </summary>
        unsafe void MigrateV6SecStore()
        {
            BeginTransaction();
            foreach (var row in ReadV6Table("Security"))
            {
                if (row.Item1.Length != 20)
                    continue;
                fixed (byte* hash = row.Item1)
                    AddSecBlock(hash, row.Item2);
            }
            EndTransaction();
        }

        /// <summary>
        /// The earlier store's block table BL{idx} (it had BL000 to BL512) into the tables that
        /// GetBlockTableIndex picks.
        /// </summary>
        unsafe void MigrateV6BlkStore(int idx)
        {
            foreach (var row in ReadV6Table(string.Format("BL{0:D3}", idx)))
            {
                if (row.Item1.Length != 32)
                    continue;
                fixed (byte* hash = row.Item1)
                    AddBlock(hash, (int)row.Item2, GetBlockTableIndex(hash));
            }
        }
    }
}
