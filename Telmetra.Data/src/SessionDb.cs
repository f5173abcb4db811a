/*
 * Keeps a catalogue of file-system items in a SQLite file, with one row per item in the Items
 * table, and builds the schema on first use. Open must run first, because it sets the one
 * connection that every query, write and transaction here shares. Writes go through UpdateAddItem,
 * which looks a row up and then picks UpdateItem or AddItem. Writes can be grouped by
 * BeginTransaction and then EndTransaction or Rollback. Reads either return whole lists at once,
 * or stream rows one at a time through StartIterator, NextItem and CloseIterator, which keep a
 * single open reader in fields between calls.
 */
namespace Telmetra.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;

    /// <summary>
    /// One instance holds at most one connection, one transaction and one iterator at a time, all
    /// kept in fields.
    /// </summary>
    public class SessionDb
    {
        /// <summary>
        /// Only stores the path; no file or connection is touched until Open.
        /// </summary>
        public SessionDb(string fileName)
        {
            this.m_DbFileName = fileName;
        }

        public void Open()
        {
            // Existence is checked before connecting because opening a SQLite connection creates a
            // missing file, after which the check could no longer tell a new database from an
            // existing one.
            bool needsCreate = !File.Exists(this.m_DbFileName);

            // The file name is wrapped in quotes so a path containing spaces stays a single
            // connection-string value.
            this.m_ConnectionString = string.Format("data source=\"{0}\";Version=3;Cache Size=50000;",
                                                    this.m_DbFileName);
            if (needsCreate == true)
            {
                // A new file gets its tables through a short-lived connection, which the using
                // block disposes before the long-lived connection below is opened.
                using (this.m_Connection = new SQLiteConnection(this.m_ConnectionString))
                {
                    this.m_Connection.Open();
                    CreateDb();
                    this.m_Connection.Close();
                }
            }
            // This connection stays open until Close and is the one that all other methods use.
            this.m_Connection = new SQLiteConnection(this.m_ConnectionString);
            this.m_Connection.Open();
        }
        
        public void BeginTransaction()
        {
            // Any transaction still open is committed first, so two calls in a row never nest: the
            // second call saves the first one's work and starts a fresh transaction.
            EndTransaction();
            this.m_Transaction = this.m_Connection.BeginTransaction();
        }

        public void EndTransaction()
        {
            if (this.m_Transaction != null)
            {
                this.m_Transaction.Commit();
                this.m_Transaction = null;
            }

            // The write counter is reset even when no transaction was open.
            this.AddTxnCount = 0;
        }

        public void Rollback()
        {
            if (this.m_Transaction != null)
            {
                this.m_Transaction.Rollback();
                this.m_Transaction = null;
            }

            this.AddTxnCount = 0;
        }

        public void Close()
        {
            // A pending transaction is committed, not rolled back, so closing keeps every write
            // made since BeginTransaction.
            if (this.m_Transaction != null)
            {
                this.m_Transaction.Commit();
                this.m_Transaction = null;
            }

            // After this m_Connection is null, so commands built here have no connection until
            // Open is called again.
            if (this.m_Connection != null)
            {
                this.m_Connection.Close();
                this.m_Connection = null;
            }
        }

        /// <summary>
        /// Upsert keyed on the four columns Type, Name, BlkIdx and PathId. Example: if a matching
        /// row exists with Id 7, the item takes Id 7 and all its columns are overwritten. With no
        /// match, the item is inserted and gets a new Id. The schema makes Name unique on its own,
        /// so inserting a name already stored under another type, block or path breaks that
        /// constraint and the result is null.
        /// </summary>
        public FSItem UpdateAddItem(FSItem item)
        {
            FSItem existing = null;

            string txt = "SELECT * FROM Items WHERE Type=@type AND Name=@name AND BlkIdx=@blkIdx AND " +
                         "PathId=@pathId";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@type", item.Type);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@blkIdx", item.BlkIdx);
                cmd.Parameters.AddWithValue("@pathId", item.PathId);
                // MakeItem reads only the first match, and only its Id is used below.
                existing = MakeItem(cmd);
            }
            if (existing == null)
            {
                return AddItem(item);
            }
            // The caller's object takes the stored Id so that the UPDATE's WHERE clause targets
            // that row.
            item.Id = existing.Id;
            return UpdateItem(item);
        }

        public FSItem UpdateItem(FSItem item)
        {
            // Critical and IsNew are not in the SET list, so an update keeps their stored values.
            string txt = "UPDATE Items SET Type=@type, Name=@name, Size=@size, Attribs=@attribs, " +
                         "CreateTime=@createTime, LastTime=@lastTime, BlkIdx=@idx, Status=@status, " +
                         "PathId=@pathId, TemplateId=@templId, SecHash=@secHash, FileHash=@fileHash, " +
                         "WithVSS=@with_vSS " +
                         "WHERE Id=@id";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@type", item.Type);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@size", item.Size);
                cmd.Parameters.AddWithValue("@attribs", item.Attribs);
                cmd.Parameters.AddWithValue("@createTime", item.CreateTime);
                cmd.Parameters.AddWithValue("@lastTime", item.LastTime);
                cmd.Parameters.AddWithValue("@idx", item.BlkIdx);
                cmd.Parameters.AddWithValue("@status", item.Status);
                cmd.Parameters.AddWithValue("@pathId", item.PathId);
                cmd.Parameters.AddWithValue("@templId", item.TemplateId);
                cmd.Parameters.AddWithValue("@secHash", item.SecHash);
                cmd.Parameters.AddWithValue("@fileHash", item.FileHash);
                cmd.Parameters.AddWithValue("@id", item.Id);
                // Booleans are stored as 1 or 0 to fit the INTEGER columns; the readers below
                // treat any nonzero value as true.
                cmd.Parameters.AddWithValue("@with_vSS", item.WithVSS ? 1 : 0);
                // Any failure is swallowed and reported only as a null result. An UPDATE that
                // matches no Id still counts as success and returns the item. The counter grows
                // only for a write made inside a transaction.
                try
                {
                    cmd.ExecuteNonQuery();
                    if (this.m_Transaction != null)
                    {
                        this.AddTxnCount++;
                    }
                    return item;
                }
                catch (Exception)
                {
                }
                return null;
            }
        }
        
        /// <summary>
        /// Inserts every column, including Critical and IsNew, and returns the same object with Id
        /// set to the new row's key, or null on any failure such as a duplicate Name.
        /// </summary>
        public FSItem AddItem(FSItem item)
        {
            string txt = "INSERT INTO Items (Type, Name, Size, Attribs, CreateTime, LastTime, BlkIdx, " +
                         "Status, PathId, TemplateId, SecHash, FileHash, Critical, WithVSS, IsNew) " +
                         "VALUES(@type, @name, @size, @attribs, @createTime, @lastTime, @idx, " +
                         "@status, @pathId, @templId, @secHash, @fileHash, @critical, @with_vSS, @isNew)";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@type", item.Type);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@size", item.Size);
                cmd.Parameters.AddWithValue("@attribs", item.Attribs);
                cmd.Parameters.AddWithValue("@createTime", item.CreateTime);
                cmd.Parameters.AddWithValue("@lastTime", item.LastTime);
                cmd.Parameters.AddWithValue("@idx", item.BlkIdx);
                cmd.Parameters.AddWithValue("@status", item.Status);
                cmd.Parameters.AddWithValue("@pathId", item.PathId);
                cmd.Parameters.AddWithValue("@templId", item.TemplateId);
                cmd.Parameters.AddWithValue("@secHash", item.SecHash);
                cmd.Parameters.AddWithValue("@fileHash", item.FileHash);
                cmd.Parameters.AddWithValue("@critical", item.IsCritical ? 1 : 0);
                cmd.Parameters.AddWithValue("@with_vSS", item.WithVSS ? 1 : 0);
                cmd.Parameters.AddWithValue("@isNew", item.IsNew ? 1 : 0);
                try
                {
                    cmd.ExecuteNonQuery();
                    // LastInsertRowId is read on the same connection right after the insert, so it
                    // holds this row's AUTOINCREMENT key.
                    item.Id = this.m_Connection.LastInsertRowId;
                    if (this.m_Transaction != null)
                    {
                        this.AddTxnCount++;
                    }
                    return item;
                }
                catch (Exception)
                {
                }
                return null;
            }
        }

        public void StartIterator()
        {
            string cmdText = "SELECT * FROM Items";
            StartIterator(cmdText);
        }

        /// <summary>
        /// The query text runs as given. Its rows must carry every Items column by name, because
        /// NextItem reads each one. The reader stays open in m_Reader until CloseIterator.
        /// </summary>
        public void StartIterator(string cmdText)
        {
            this.m_IterCmd = new SQLiteCommand(cmdText, this.m_Connection);
            this.m_Reader = this.m_IterCmd.ExecuteReader();
        }

        public void CloseIterator()
        {
            // Both fields are set to null, so a later NextItem returns null and a second
            // CloseIterator does nothing.
            if (this.m_Reader != null)
            {
                this.m_Reader.Close();
                this.m_Reader.Dispose();
                this.m_Reader = null;
            }
            if (this.m_IterCmd != null)
            {
                this.m_IterCmd.Dispose();
                this.m_IterCmd = null;
            }
        }

        /// <summary>
        /// Returns the next row as an item, or null in three cases: no iterator is open, the rows
        /// are exhausted, or a column fails to convert. The caller cannot tell these cases apart,
        /// so a bad row ends any loop that stops on null.
        /// </summary>
        public FSItem NextItem()
        {
            if (this.m_Reader == null)
            {
                return null;
            }
            try
            {
                if (this.m_Reader.Read())
                {
                    // Type and Status are stored as integers. Their string form, for example "2",
                    // is parsed by Enum.Parse as a numeric value, which yields a cast enum even
                    // when no member has that number. Convert.ToUInt32 and Convert.ToInt32 throw
                    // if a stored value is outside their range, and that error is caught below.
                    FSItem item = new FSItem()
                    {
                        Id = (long)this.m_Reader["Id"],
                        Type = (FSItemType)System.Enum.Parse(typeof(FSItemType),
                                                             this.m_Reader["Type"].ToString()),
                        Name = (string)this.m_Reader["Name"],
                        Size = (long)this.m_Reader["Size"],
                        Attribs = Convert.ToUInt32(this.m_Reader["Attribs"]),
                        CreateTime = (long)this.m_Reader["CreateTime"],
                        LastTime = (long)this.m_Reader["LastTime"],
                        BlkIdx = Convert.ToInt32(this.m_Reader["BlkIdx"]),
                        Status = (FSItemStatus)System.Enum.Parse(typeof(FSItemStatus),
                                                                this.m_Reader["Status"].ToString()),
                        PathId = (long)this.m_Reader["PathId"],
                        TemplateId = Convert.ToInt32(this.m_Reader["TemplateId"]),
                        SecHash = this.m_Reader["SecHash"] == DBNull.Value ? null :
                                            (byte[])this.m_Reader["SecHash"],
                        FileHash = this.m_Reader["FileHash"] == DBNull.Value ? null:
                                            (byte[])this.m_Reader["FileHash"],
                        IsCritical = ((long)this.m_Reader["Critical"] == 0) ? false : true,
                        WithVSS = ((long)this.m_Reader["WithVSS"] == 0) ? false : true,
                        IsNew = ((long)this.m_Reader["IsNew"] == 0) ? false : true
                    };
                    return item;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        
        /// <summary>
        /// Each overload runs one filtered SELECT on the shared connection and hands the command to
        /// MakeItems.
        /// </summary>
        public List<FSItem> GetItems(int blkIdx)
        {
            List<FSItem> items = new List<FSItem>();

            string txt = "SELECT * FROM Items WHERE BlkIdx=@blkIdx";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@blkIdx", blkIdx);
                items = MakeItems(cmd);
            }
            return items;
        }

        /// <summary>
        /// Does not look at the Critical column. It returns every row of the given block whose
        /// Status differs from BackedUp.
        /// </summary>
        public List<FSItem> GetSkippedCriticalItems(int blkIdx)
        {
            List<FSItem> items = new List<FSItem>();

            string txt = "SELECT * FROM Items WHERE BlkIdx=@blkIdx AND Status!=@status";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@blkIdx", blkIdx);
                cmd.Parameters.AddWithValue("@status", FSItemStatus.BackedUp);
                items = MakeItems(cmd);
            }
            return items;
        }

        public List<FSItem> GetItems(FSItemType type)
        {
            List<FSItem> items = new List<FSItem>();

            string txt = "SELECT * FROM Items WHERE Type=@type";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@type", type);
                items = MakeItems(cmd);
            }
            return items;
        }

        public List<FSItem> GetItems(FSItemStatus status)
        {
            List<FSItem> items = new List<FSItem>();

            string txt = "SELECT * FROM Items WHERE Status=@status";
            using (SQLiteCommand cmd = new SQLiteCommand(txt, this.m_Connection))
            {
                cmd.Parameters.AddWithValue("@status", status);
                items = MakeItems(cmd);
            }
            return items;
        }

        /// <summary>
        /// Reads all rows of the query into a list. No match gives an empty list, never null.
        /// </summary>
        private List<FSItem> MakeItems(SQLiteCommand cmd)
        {
            List<FSItem> items = new List<FSItem>();

            using (SQLiteDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    FSItem item = new FSItem();
                    // Unlike NextItem, conversion errors here are not caught, so a bad row throws
                    // out to the caller instead of ending the list early.
                    item.Id = (long)rdr["Id"];
                    item.Type = (FSItemType)System.Enum.Parse(typeof(FSItemType), rdr["Type"].ToString());
                    item.Name = (string)rdr["Name"];
                    item.Size = (long)rdr["Size"];
                    item.Attribs = Convert.ToUInt32(rdr["Attribs"]);
                    item.CreateTime = (long)rdr["CreateTime"];
                    item.LastTime = (long)rdr["LastTime"];
                    item.BlkIdx = Convert.ToInt32(rdr["BlkIdx"]);
                    item.Status = (FSItemStatus)System.Enum.Parse(typeof(FSItemStatus),
                                                                  rdr["Status"].ToString());
                    item.PathId = (long)rdr["PathId"];
                    item.TemplateId = Convert.ToInt32(rdr["TemplateId"]);
                    item.SecHash = rdr["SecHash"] == DBNull.Value ? null : (byte[])rdr["SecHash"];
                    item.FileHash = rdr["FileHash"] == DBNull.Value ? null : (byte[])rdr["FileHash"];
                    item.IsCritical = ((long)rdr["Critical"] == 0) ? false : true;
                    item.WithVSS = ((long)rdr["WithVSS"] == 0) ? false : true;
                    item.IsNew = ((long)rdr["IsNew"] == 0) ? false : true;
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Reads only the first row the command returns, or gives null when there is none. The
        /// reader is disposed before returning, so the connection is free for the next command.
        /// </summary>
        private FSItem MakeItem(SQLiteCommand cmd)
        {
            FSItem item = null;

            using (SQLiteDataReader rdr = cmd.ExecuteReader())
            {
                if (rdr.Read())
                {
                    item = new FSItem();
                    item.Id = (long)rdr["Id"];
                    item.Type = (FSItemType)System.Enum.Parse(typeof(FSItemType), rdr["Type"].ToString());
                    item.Name = (string)rdr["Name"];
                    item.Size = (long)rdr["Size"];
                    item.Attribs = Convert.ToUInt32(rdr["Attribs"]);
                    item.CreateTime = (long)rdr["CreateTime"];
                    item.LastTime = (long)rdr["LastTime"];
                    item.BlkIdx = Convert.ToInt32(rdr["BlkIdx"]);
                    item.Status = (FSItemStatus)System.Enum.Parse(typeof(FSItemStatus),
                                                                  rdr["Status"].ToString());
                    item.SecHash = rdr["SecHash"] == DBNull.Value ? null : (byte[])rdr["SecHash"];
                    item.FileHash = rdr["FileHash"] == DBNull.Value ? null : (byte[])rdr["FileHash"];
                    item.IsCritical = ((long)rdr["Critical"] == 0) ? false : true;
                    item.WithVSS = ((long)rdr["WithVSS"] == 0) ? false : true;
                    item.IsNew = ((long)rdr["IsNew"] == 0) ? false : true;
                }
            }
            return item;
        }
        
        private void CreateDb()
        {
            // Name is UNIQUE across the whole table, so no two rows can share a name, even with
            // different types or blocks. SQLite treats BLOB(16) and BLOB(32) as plain BLOB, so
            // hash lengths are not enforced. Critical and WithVSS default to 0 for inserts that
            // omit them.
            string itemsCmdTxt = "CREATE TABLE Items (Id INTEGER PRIMARY KEY " +
                                 "AUTOINCREMENT NOT NULL, Type INTEGER NOT NULL, " +
                                 "Name TEXT UNIQUE NOT NULL, Size INTEGER NOT NULL, " +
                                 "Attribs INTEGER NOT NULL, IsNew INTEGER NOT NULL, " +
                                 "CreateTime INTEGER NOT NULL, LastTime INTEGER NOT NULL, " +
                                 "BlkIdx INTEGER NOT NULL, Status INTEGER NOT NULL, PathId " +
                                 "INTEGER NOT NULL, TemplateId INTEGER NOT NULL, SecHash " +
                                 "BLOB(16) NULL, FileHash BLOB(32) NULL, Critical INTEGER NOT NULL " +
                                 "DEFAULT 0, WithVSS INTEGER NOT NULL DEFAULT 0)";
            string infoCmdTxt = 
                "CREATE TABLE Info (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL)";

            // Both statements run on m_Connection, which Open has already opened; one command
            // object is reused by swapping its text.
            using (SQLiteCommand cmd = new SQLiteCommand(this.m_Connection))
            {
                cmd.CommandText = itemsCmdTxt;
                cmd.ExecuteNonQuery();
                cmd.CommandText = infoCmdTxt;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Set by Open and cleared by Close; every command in the class is built on it.
        /// </summary>
        private SQLiteConnection m_Connection;
        /// <summary>
        /// Non-null only between BeginTransaction and the following EndTransaction, Rollback or
        /// Close.
        /// </summary>
        private SQLiteTransaction m_Transaction;
        /// <summary>
        /// m_Reader and m_IterCmd belong to the single iterator opened by StartIterator and freed
        /// by CloseIterator.
        /// </summary>
        private SQLiteDataReader m_Reader;
        private SQLiteCommand m_IterCmd;

        private string m_ConnectionString;
        
        private string m_DbFileName;

        /// <summary>
        /// Counts successful inserts and updates made since the current transaction began; it is
        /// set to zero on commit or rollback.
        /// </summary>
        private int AddTxnCount;
    }
}
