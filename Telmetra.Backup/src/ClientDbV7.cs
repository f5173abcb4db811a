using Telmetra.Data;
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.SQLite;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using Telmetra.Data.WebApi;
using System.Linq;

namespace Telmetra.Backup
{
    sealed partial class ClientDbV7 : IDisposable
    {
        bool m_bNewlyCreated = false;

        SortedDictionary<long, FSItem> m_PathIds;
        SortedDictionary<string, FSItem> m_PathNames;
        List<FSItem> m_NewPaths;
        long m_MaxPathId = -1;
        int iBlockTableIndex = -1;

        string m_DbFileName = null;
        string m_BlkDbFileName = null;

        SQLiteConnection m_Connection = null;
        SQLiteTransaction m_Transaction = null;
        int m_MainDbTxnCntr = 0;

        SQLiteConnection m_BlkConnection = null;
        SQLiteTransaction m_BlkTransaction = null;
        int m_BlkDbTxnCntr = 0;

        public ClientDbV7()
        {
            m_PathIds = new SortedDictionary<long, FSItem>();
            m_PathNames = new SortedDictionary<string, FSItem>();
            m_NewPaths = new List<FSItem>();
        }

        /// <summary>
        /// The finalizer closes nothing: the connections and transactions are managed objects that
        /// may be finalized already, and their own finalizers release them.
        /// </summary>
        ~ClientDbV7() { Dispose(false); }

        void DisposeManaged()
        {
            CloseDatabase();
        }

        void DisposeUnmanaged()
        {
            // No handle of its own is held here.
        }

        /// <summary>
        /// Open the database
        /// </summary>
        /// <returns>0 on success, -1 in case of error</returns>
        public int OpenDatabase(bool bSkipLoading)
        {
            if (!Directory.Exists(PathUtils.TelmetraDbPath)) {
                Directory.CreateDirectory(PathUtils.TelmetraDbPath);
            }

            try
            {
                // If either open throws, the method returns -1 and no paths are loaded.
                OpenMainDb();
                OpenBlkDb();
            }
            catch (Exception)
            {
                return -1;
            }

            // Migration runs only when one of the v7 files was just created, which gives a
            // one-time copy from the v6 store.
            if (m_bNewlyCreated)
            {
                MigrateV6ToV7();
            }

            if (bSkipLoading == false)
            {
                // A failure while loading paths is ignored, and the caches keep whatever rows were
                // read before it.
                try { LoadPaths(); }
                catch (Exception) { }
            }
            // Covers an empty Paths table or skipped loading, so new path ids start at 1.
            if (m_MaxPathId < 0)
            {
                m_MaxPathId = 0;
            }
            return 0;
        }

        /// <summary>
        /// Close the database
        /// </summary>
        /// <returns>0 on success, -1 in case of error</returns>
        public int CloseDatabase()
        {
            // Paths are saved first, while the connections are still open; CloseMainDb sets
            // m_Connection to null.
            try { SavePaths(); }
            catch (Exception) { }

            CloseMainDb();
            CloseBlkDb();

            return 0;
        }

        /// <summary>
        /// Commit the pending transaction and begin a new one. This is to reduce the number
        /// of journal generated which is a performance hit.
        /// </summary>
        public void CheckTransactions()
        {
            // After more than 100000 counted writes the open transaction is committed and a new
            // one begun. Each call to BeginTransaction resets the counter to zero.
            if (m_MainDbTxnCntr > 100000) {
                BeginTransaction();
            }

            if (m_BlkDbTxnCntr > 100000) {
                BeginTransactionBlk();
            }
        }

        public void BeginTransaction()
        {
            // Any open transaction is committed first, so at most one main transaction is open at
            // a time and earlier writes are kept.
            EndTransaction();
            m_Transaction = m_Connection.BeginTransaction();
            m_MainDbTxnCntr = 0;
        }

        public void EndTransaction()
        {
            if (m_Transaction != null)
            {
                m_Transaction.Commit();
                m_Transaction = null;
            }

            // The counter is reset even when no transaction was open.
            m_MainDbTxnCntr = 0;
        }

        public void BeginTransactionBlk()
        {
            // Same rule as BeginTransaction, applied to the block database.
            EndTransactionBlk();
            m_BlkTransaction = m_BlkConnection.BeginTransaction();
            m_BlkDbTxnCntr = 0;
        }

        public void EndTransactionBlk()
        {
            if (m_BlkTransaction != null)
            {
                m_BlkTransaction.Commit();
                m_BlkTransaction = null;
            }

            m_BlkDbTxnCntr = 0;
        }

        /// <summary>
        /// Given the folder fully-qualified folder path and name return the pathId
        /// from the database. If it doesn't exist add a new one and give back a new
        /// one.
        /// </summary>
        /// <param name="path">Folder name with fully qualified path</param>
        /// <returns>pathId, -1 in case of any errors</returns>
        public long GetPathID(string path)
        {
            if (m_PathNames.ContainsKey(path))
            {
                return m_PathNames[path].PathId;
            }

            // This is a path that does not exist. Add it
            FSItem p = new FSItem();
            // Ids are handed out by pre-incrementing the highest known id. If LoadPaths saw ids 0,
            // 1 and 2, m_MaxPathId is 2 and this path gets 3. On an empty table OpenDatabase
            // raises -1 to 0, so the first id is 1.
            p.PathId = ++m_MaxPathId;
            p.Name = path;
            p.Type = FSItemType.Folder;
            p.Status = FSItemStatus.New;

            // The new folder goes into both lookup maps and the pending list, so later lookups by
            // id or by name return this same object.
            m_PathIds[p.PathId] = p;
            m_PathNames[path] = p;
            m_NewPaths.Add(p);

            return p.PathId;
        }

        /// <summary>
        /// Given a SqlCommand object, run the ExecuteReader and return a FSItem object.
        /// </summary>
        /// <param name="cmd">Command object to run</param>
        /// <returns>FSItem Object with the information pulled from database, null
        /// if not found</returns>
        FSItem GetPath(SQLiteCommand cmd)
        {
            SQLiteDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                // Only the first row is used; the method returns at once with it.
                while (reader.Read())
                {
                    FSItem item = new FSItem();

                    item.PathId = (Int64)(reader["Id"]);
                    item.LastTime = (Int64)(reader["LastTime"]);
                    item.Name = (string)(reader["Name"]);
                    
                    if (reader["SecHash"] == DBNull.Value)
                        item.SecHash = null;
                    else
                        item.SecHash = (byte[])(reader["SecHash"]);

                    item.Type = FSItemType.Folder;
                    // Status is Unknown because the item comes straight from the database and not
                    // from the cache.
                    item.Status = FSItemStatus.Unknown;
                    return item;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
            // No row and any query error both give null.
            return null;
        }

        /// <summary>
        /// Given the pathId, return a FSItem oject. If not found return null
        /// </summary>
        /// <param name="pathId">path id</param>
        /// <returns>FSItem object or null if not found</returns>
        public FSItem GetPath(long pathId)
        {
            if (m_PathIds.ContainsKey(pathId))
            {
                return m_PathIds[pathId];
            }

            return null;
        }

        /// <summary>
        /// Given the fully qualified path, return a FSItem object
        /// </summary>
        /// <param name="path">path string</param>
        /// <returns>FSItem object or null if not found</returns>
        public FSItem GetPath(string path)
        {
            if (m_PathNames.ContainsKey(path))
            {
                return m_PathNames[path];
            }

            return null;
        }

        /// <summary>
        /// Update a path item. 
        /// </summary>
        /// <param name="pathItem"></param>
        public void UpdatePath(FSItem pathItem)
        {
            FSItem item = null;

            // The id is looked up first. A match by name only is also indexed under the incoming
            // id, so both ids reach the same object.
            if (m_PathIds.ContainsKey(pathItem.PathId))
            {
                item = m_PathIds[pathItem.PathId];
            }
            else if (m_PathNames.ContainsKey(pathItem.Name))
            {
                item = m_PathNames[pathItem.Name];
                m_PathIds[pathItem.PathId] = item;
            }
            else
            {
                // The incoming item may not exist in the database. So just
                // add it to the lists...
                if (pathItem.PathId > 0)
                {
                    pathItem.Status = FSItemStatus.New;
                    m_PathIds[pathItem.PathId] = pathItem;
                    m_PathNames[pathItem.Name] = pathItem;
                    
                    if (!m_NewPaths.Contains(item))
                    {
                        m_NewPaths.Add(pathItem);
                    }
                }
                
                return;
            }
            
            // Only attributes, time and sec hash are copied; the cached object keeps its name and
            // id.
            item.Attribs = pathItem.Attribs;
            item.LastTime = pathItem.LastTime;
            item.SecHash = pathItem.SecHash;

            // A path still marked New keeps that status so it is inserted rather than updated, and
            // it is not queued twice.
            if (item.Status != FSItemStatus.New)
            {
                item.Status = FSItemStatus.Modified;
                if (!m_NewPaths.Contains(item))
                {
                    m_NewPaths.Add(item);
                }
            }
        }

        /// <summary>
        /// Given a path id and file name, look up the file in the database
        /// </summary>
        /// <param name="pathId">Path id of the folder holding the file</param>
        /// <param name="fileName">File name to check </param>
        /// <returns>FSItem with the stored information, null if the file
        /// doesn't exist</returns>
        public FSItem DoesFileExist(long pathId, string fileName)
        {
            SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM FileSystem WHERE FileId=@fileId", m_Connection);
            SQLiteDataReader reader = null;

            try
            {
                // Files are keyed by the folder's path id joined to the bare file name with a
                // backslash. Path id 12 and "README.txt" give "12\README.txt". fileName must
                // already be bare here, because this method does not strip a folder part.
                string fileId = string.Format("{0}\\{1}", pathId, fileName);
                cmd.Parameters.AddWithValue("@fileId", fileId);
                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                while (reader.Read())
                {
                    FSItem item = new FSItem();

                    // Name receives the stored composite key, such as "12\README.txt", not the
                    // bare file name.
                    item.Name = (string)(reader["FileId"]);
                    item.LastTime = (Int64)(reader["LastTime"]);
                    item.Size = (Int64)(reader["Size"]);
                    item.TemplateId = Convert.ToInt32(reader["TemplateId"]);
                    item.BackupDone = Convert.ToBoolean(reader["BackupDone"]);

                    if (reader["FileHash"] == DBNull.Value)
                        item.FileHash = null;
                    else
                        item.FileHash = (byte[])(reader["FileHash"]);

                    if (reader["SecHash"] == DBNull.Value)
                        item.SecHash = null;
                    else
                        item.SecHash = (byte[])(reader["SecHash"]);

                    return item;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// Add a file to permanent backup section immediately
        /// </summary>
        /// <param name="fsItem">File to add</param>
        /// <returns>0 on success, -3 in case of error</returns>
        public int AddFile(FSItem fsItem)
        {
            SQLiteCommand cmd;

            string fileName = fsItem.Name;
            // Only the last path segment is kept, so a full path in Name still produces the
            // "pathId\name" key used by DoesFileExist. Both separators count, for paths of either
            // system.
            fileName = PathUtils.GetFileName(fileName);
            
            cmd = new SQLiteCommand("INSERT INTO FileSystem (FileId, LastTime, Size, TemplateId, BackupDone, FileHash, SecHash) " +
                                    "VALUES(@fileId, @lastTime, @size, @templateId, @done, @fileHash, @secHash)", m_Connection);
            try
            {
                // Same key format as DoesFileExist. FileId is the primary key, so adding an
                // existing file throws and returns -3.
                string fileId = string.Format("{0}\\{1}", fsItem.PathId, fileName);
                cmd.Parameters.AddWithValue("@fileId", fileId);
                cmd.Parameters.AddWithValue("@lastTime", fsItem.LastTime);
                cmd.Parameters.AddWithValue("@size", fsItem.Size);
                cmd.Parameters.AddWithValue("@templateId", fsItem.TemplateId);
                cmd.Parameters.AddWithValue("@done", fsItem.BackupDone);
                cmd.Parameters.AddWithValue("@fileHash", fsItem.FileHash);
                cmd.Parameters.AddWithValue("@secHash", fsItem.SecHash);
                cmd.ExecuteNonQuery();
                // The counter rises only after a write succeeds, and CheckTransactions uses it to
                // decide when to commit.
                ++m_MainDbTxnCntr;
            }
            catch (Exception)
            {
                return -3;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            return 0;
        }
        
        public void UpdateFile(FSItem fsItem)
        {
            SQLiteCommand cmd;

            string fileName = fsItem.Name;
            fileName = PathUtils.GetFileName(fileName);

            cmd = new SQLiteCommand("UPDATE FileSystem SET LastTime=@lastTime, Size=@size, TemplateId=@templateId, " +
                                    "BackupDone=@done, FileHash=@fileHash, SecHash=@secHash WHERE FileId=@fileId", m_Connection);
            try
            {
                cmd.Parameters.AddWithValue("@lastTime", fsItem.LastTime);
                cmd.Parameters.AddWithValue("@size", fsItem.Size);
                cmd.Parameters.AddWithValue("@templateId", fsItem.TemplateId);
                cmd.Parameters.AddWithValue("@done", fsItem.BackupDone);
                cmd.Parameters.AddWithValue("@fileHash", fsItem.FileHash);
                cmd.Parameters.AddWithValue("@secHash", fsItem.SecHash);

                // The WHERE key uses the same "pathId\name" format as AddFile. If no row has this
                // key, nothing changes and no error is raised.
                string fileId = string.Format("{0}\\{1}", fsItem.PathId, fileName);
                cmd.Parameters.AddWithValue("@fileId", fileId);
                cmd.ExecuteNonQuery();
                ++m_MainDbTxnCntr;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Given a block hash of 32 bytes (unsafe), check if the block exists in
        /// the transient block database.
        /// </summary>
        /// <param name="blockHash">Blockhash is 32 bytes exactly</param>
        /// <returns>True if block exists and false if not</returns>
        unsafe public bool DoesBlockExist(byte* blockHash, int size, int idx)
        {
            SQLiteCommand cmd;
            int sz;

            byte[] hash = new byte[32];
            // blockHash must point to at least 32 readable bytes; exactly 32 are copied into a
            // managed array so they can be bound as a BLOB parameter.
            Marshal.Copy((IntPtr)blockHash, hash, 0, 32);
            // The table is picked by idx, formatted to three digits, so idx 7 reads BL007.
            // CreateBlkDb only makes BL000 to BL520, so idx must lie in 0..520 or the query fails
            // and the method returns false.
            string sql = string.Format("SELECT Size FROM BL{0:D3} WHERE Hash=@blockHash", idx);
            cmd = new SQLiteCommand(sql, m_BlkConnection);

            try
            {
                cmd.Parameters.AddWithValue("@blockHash", hash);
                var obj = cmd.ExecuteScalar();
                // A missing row and a NULL size both count as "block not found".
                if (obj != null && obj != DBNull.Value)
                {
                    sz = Convert.ToInt32(obj);
                    
                    // Found and previous entry has size of -1. Update the size with the actual size
                    if (sz == -1)
                    {
                        // If size was not provided then assume it exists with -1
                        // Otherwise update it with the new size
                        if (size > 0)
                        {
                            // The same command object is reused for the UPDATE, so the SELECT's
                            // parameters are cleared and both are bound again.
                            sql = string.Format("UPDATE BL{0:D3} SET Size=@size WHERE Hash=@blockHash", idx);
                            cmd.Parameters.Clear();
                            cmd.CommandText = sql;

                            cmd.Parameters.AddWithValue("@blockHash", hash);
                            cmd.Parameters.AddWithValue("@size", size);
                            cmd.ExecuteNonQuery();
                            ++m_BlkDbTxnCntr;
                            sz = size;
                        }
                        else
                        {
                            // Assume it exists
                            return true;
                        }
                    }

                    // If requested block size is > 0, ensure that it matches the
                    // block size of existing block. Just to account for any hash collisions 
                    // in 256-bits which is highly unlikely and unrealistic but lets not
                    // take chances.
                    // If the requested size is not given (size == -1), just assume that it
                    // exists without doing sz comparison
                    if (size <= 0 || sz == size)
                    {
                        return true;
                    }
                }
                else
                {
                    // Block doesn't exist.
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            // Block doesn't exist
            return false;
        }

        /// <summary>
        /// Adds a block to blocks table. There is no need to check if the block exists
        /// because it is checked before call is made to store it.
        /// </summary>
        /// <param name="blockHash">32 byte block hash</param>
        /// <param name="size">Block size</param>
        unsafe public void AddBlock(byte* blockHash, int size, int idx)
        {
            SQLiteCommand cmd;

            byte[] hash = new byte[32];
            Marshal.Copy((IntPtr)blockHash, hash, 0, 32);
            cmd = new SQLiteCommand(string.Format("INSERT INTO BL{0:D3} (Hash, Size) VALUES(@blockHash, @size)", idx), 
                m_BlkConnection);
            try
            {
                // Hash is the primary key, so inserting a block that is already stored throws. The
                // error is swallowed and the counter stays unchanged.
                cmd.Parameters.AddWithValue("@blockHash", hash);
                cmd.Parameters.AddWithValue("@size", size);
                cmd.ExecuteNonQuery();
                ++m_BlkDbTxnCntr;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        unsafe void AddFileWithHash(byte* fileHash, long fileSize)
        {
            SQLiteCommand cmd;

            byte[] hash = new byte[32];
            Marshal.Copy((IntPtr)fileHash, hash, 0, 32);
            cmd = new SQLiteCommand("INSERT INTO FileStore (FileHash, Size) VALUES(@fileHash, @size)", m_Connection);
            try
            {
                // FileHash is the primary key of FileStore, so a hash already stored is ignored
                // without error and not counted.
                cmd.Parameters.AddWithValue("@fileHash", hash);
                cmd.Parameters.AddWithValue("@size", fileSize);
                cmd.ExecuteNonQuery();
                ++m_MainDbTxnCntr;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        public void AddFileWithHash(FSItem fsItem)
        {
            SQLiteCommand cmd;
            cmd = new SQLiteCommand("INSERT INTO FileStore (FileHash, Size) VALUES(@fileHash, @size)", m_Connection);
            try
            {
                // Same table and duplicate rule as the pointer overload, with the hash taken from
                // fsItem.
                cmd.Parameters.AddWithValue("@fileHash", fsItem.FileHash);
                cmd.Parameters.AddWithValue("@size", fsItem.Size);
                cmd.ExecuteNonQuery();
                ++m_MainDbTxnCntr;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        public bool DoesFileExistWithHash(FSItem fsItem)
        {
            SQLiteCommand cmd;
            cmd = new SQLiteCommand("SELECT Size FROM FileStore WHERE FileHash=@fileHash", m_Connection);
            try
            {
                cmd.Parameters.AddWithValue("@fileHash", fsItem.FileHash);

                var Val = cmd.ExecuteScalar();
                if (Val != null && Val != DBNull.Value) {
                    // True only when the hash is stored and the sizes are equal; a size mismatch
                    // reads the same as not found.
                    if (Convert.ToInt64(Val) == fsItem.Size) {
                        return true;
                    }
                    else {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Given a block hash of 20 bytes (unsafe), check if the block exists in
        /// the main database.
        /// </summary>
        /// <param name="blockHash">Blockhash is 20 bytes exactly</param>
        /// <returns>True if block exists and false if not</returns>
        unsafe public bool DoesSecBlockExist(byte* blockHash, long size)
        {
            SQLiteCommand cmd;
            long sz;

            // blockHash must point to at least 20 readable bytes; exactly 20 are copied.
            byte[] hash = new byte[20];
            Marshal.Copy((IntPtr)blockHash, hash, 0, 20);
            string sql = "SELECT Size FROM SecStore WHERE SecHash=@secHash";
            cmd = new SQLiteCommand(sql, m_Connection);

            try
            {
                cmd.Parameters.AddWithValue("@secHash", hash);
                var obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                {
                    sz = Convert.ToInt64(obj);

                    // Found and previous entry has size of -1. Update the size with the actual size
                    if (sz == -1)
                    {
                        // If size was not provided then assume it exists with -1
                        // Otherwise update it with the new size
                        if (size > 0)
                        {
                            sql = "UPDATE SecStore SET Size=@size WHERE SecHash=@secHash";
                            cmd.Parameters.Clear();
                            cmd.CommandText = sql;

                            cmd.Parameters.AddWithValue("@secHash", hash);
                            cmd.Parameters.AddWithValue("@size", size);
                            cmd.ExecuteNonQuery();
                            ++m_MainDbTxnCntr;
                            sz = size;
                        }
                        else
                        {
                            // Assume it exists
                            return true;
                        }
                    }

                    // If requested block size is > 0, ensure that it matches the
                    // block size of existing block. Just to account for any hash collisions 
                    // in 160-bits which is highly unlikely and unrealistic but lets not
                    // take chances.
                    // If the requested size is == -1 just assume that it exists
                    if (size <= 0 || sz == size)
                    {
                        return true;
                    }
                }
                else
                {
                    // Block doesn't exist.
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            // Block doesn't exist
            return false;
        }

        /// <summary>
        /// Adds a block to secstore table. There is no need to check if the block exists
        /// because it is checked before call is made to store it.
        /// </summary>
        /// <param name="blockHash">20 byte block hash</param>
        /// <param name="size">Block size</param>
        unsafe public void AddSecBlock(byte* blockHash, long size)
        {
            SQLiteCommand cmd;

            byte[] hash = new byte[20];
            Marshal.Copy((IntPtr)blockHash, hash, 0, 20);
            cmd = new SQLiteCommand("INSERT INTO SecStore (SecHash, Size) VALUES(@secHash, @size)", m_Connection);
            try
            {
                // SecHash is the primary key, so a duplicate insert throws and is ignored.
                cmd.Parameters.AddWithValue("@secHash", hash);
                cmd.Parameters.AddWithValue("@size", size);
                cmd.ExecuteNonQuery();
                ++m_MainDbTxnCntr;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Given a file hash check if the file exists in template store. Also if the
        /// file size doesn't match, then return -3 indicating that
        /// the hash exists but the size doesn't match. Otherwise it has to be stored
        /// on the server which in this case is bound to fail on server since the
        /// hash it send is same as before. This is just for additional protection.
        /// </summary>
        /// <param name="fileHash">File hash</param>
        /// <param name="fileSize">File size</param>
        /// <returns>Template id where the file is found and -1 if not found</returns>
        public int DoesFileExistInTemplate(byte[] fileHash, long fileSize)
        {
            SQLiteCommand cmd;
            SQLiteDataReader reader = null;

            cmd = new SQLiteCommand("SELECT Size, TemplateId FROM TmplStore WHERE FileHash=@fileHash", m_Connection);
            try
            {
                cmd.Parameters.AddWithValue("@fileHash", fileHash);
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    long sz = reader.GetInt64(0);
                    int tmplId = reader.GetInt32(1);

                    // -3 means the hash is known but the size differs. For example, a stored 1000
                    // against a requested 1001 returns -3, not the template id.
                    if (sz != fileSize)
                    {
                        return -3;
                    }

                    return tmplId;
                }
            }
            catch (Exception)
            {
                // Errors and a missing hash both return -1.
                return -1;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            return -1;
        }

        public int DoesFileExistInTemplate(FSItem fsItem)
        {
            return DoesFileExistInTemplate(fsItem.FileHash, fsItem.Size);
        }

        public List<Template> GetTemplates()
        {
            List<Template> tmplList = new List<Template>();

            SQLiteCommand cmd;
            SQLiteDataReader reader = null;

            cmd = new SQLiteCommand("SELECT * FROM Templates", m_Connection);
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Template tmpl = new Template();
                    tmpl.Id = Convert.ToInt32(reader["TemplateId"]);
                    tmpl.Name = (reader["Name"]).ToString();
                    tmpl.Files = Convert.ToInt32(reader["Files"]);
                    tmpl.Size = Convert.ToInt64(reader["Size"]);

                    // DateUpdated is converted to UTC so it can be compared with dates from the
                    // server. A read error leaves the rows read so far in the list.
                    DateTime date = reader.GetDateTime(reader.GetOrdinal("DateUpdated"));
                    tmpl._DateUpdated = date.ToUniversalTime();

                    tmplList.Add(tmpl);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            return tmplList;
        }

        public int AddTemplate(Template templ)
        {
            SQLiteCommand cmd;

            // TemplateId is the primary key, so adding an id that already exists returns -1.
            // Template writes are not counted toward CheckTransactions.
            cmd = new SQLiteCommand("INSERT INTO Templates (TemplateId, Name, Files, Size, DateUpdated) VALUES" +
                "(@id, @name, @files, @size, @updated)", m_Connection);
            cmd.Parameters.AddWithValue("@id", templ.Id);
            cmd.Parameters.AddWithValue("@name", templ.Name);
            cmd.Parameters.AddWithValue("@files", templ.Files);
            cmd.Parameters.AddWithValue("@size", templ.Size);
            cmd.Parameters.AddWithValue("@updated", templ._DateUpdated);
            try
            {
                cmd.ExecuteNonQuery();

                return 0;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            return -1;
        }

        public int UpdateTemplate(Template templ)
        {
            SQLiteCommand cmd;

            cmd = new SQLiteCommand("UPDATE Templates SET Name=@name, Files=@files, Size=@size, DateUpdated=@updated" +
                " WHERE TemplateId=@id", m_Connection);
            cmd.Parameters.AddWithValue("@id", templ.Id);
            cmd.Parameters.AddWithValue("@name", templ.Name);
            cmd.Parameters.AddWithValue("@files", templ.Files);
            cmd.Parameters.AddWithValue("@size", templ.Size);
            cmd.Parameters.AddWithValue("@updated", templ._DateUpdated);
            try
            {
                // A template id with no row still returns 0, because an UPDATE that matches
                // nothing does not throw.
                cmd.ExecuteNonQuery();

                return 0;
            }
            catch (Exception ex)
            {
                Logging.Debug("ClientDbV7.cpp", 485, "Telmetra::Backup::ClientDbV7::UpdateTemplate", "Error {0}", ex);
            }
            finally
            {
                if (cmd != null) {
                    cmd.Dispose();
                }
            }

            return -1;
        }

        public int MergeTemplate(Template templ)
        {
            SQLiteCommand cmd;
            SQLiteDataReader reader = null;

            // The template list is read from a separate file named after the template id. Id 7
            // reads tds7.db in the database folder.
            string tmplFile = string.Format("{0}\\tds{1}.db", PathUtils.TelmetraDbPath, templ.Id).Replace('\\', Path.DirectorySeparatorChar);
            if (File.Exists(tmplFile) == false)
                return -1;

            string dbConnString = string.Format("data source=\"{0}\";Version=3;", tmplFile);
            SQLiteConnection tmplConn = null;

            try
            {
                tmplConn = new SQLiteConnection(dbConnString);
                tmplConn.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception {0}", ex);
                return -1;
            }

            cmd = new SQLiteCommand("SELECT * FROM Files", tmplConn);
            // The whole merge runs in one main transaction. Any transaction already open is
            // committed first.
            BeginTransaction();
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    byte[] FileHash = (byte[])(reader["FileHash"]);
                    long Size = Convert.ToInt64(reader["Size"]);

                    // Only hashes reported as -1 are added. Known hashes and size mismatches (-3)
                    // are left alone, so an existing row is never replaced.
                    if (DoesFileExistInTemplate(FileHash, Size) == -1)
                    {
                        AddFileToTemplate(FileHash, Size, templ.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception\n{0}", ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            EndTransaction();

            if (tmplConn != null)
            {
                tmplConn.Close();
                tmplConn.Dispose();
            }


            return 0;
        }

        public int AddFileToTemplate(byte[] fileHash, long fileSize, int tmplId)
        {
            SQLiteCommand cmd;
            // FileHash is the primary key, so a hash belongs to a single template; a duplicate
            // insert returns -1.
            cmd = new SQLiteCommand("INSERT INTO TmplStore (FileHash, Size, TemplateId) VALUES(@fileHash, @fileSize, @tmplId)", m_Connection);
            try
            {
                cmd.Parameters.AddWithValue("@fileHash", fileHash);
                cmd.Parameters.AddWithValue("@fileSize", fileSize);
                cmd.Parameters.AddWithValue("@tmplId", tmplId);
                cmd.ExecuteNonQuery();
                ++m_MainDbTxnCntr;

                return 0;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }

            return -1;
        }
        
        #region Private Functions

        /// <summary>
        /// Creates and opens the database
        /// </summary>
        void OpenMainDb()
        {
            m_DbFileName = string.Format("{0}\\telmetra_v7.db", PathUtils.TelmetraDbPath).Replace('\\', Path.DirectorySeparatorChar);

            // Whether the file exists must be checked before Open, because opening creates the
            // file and it would always look present afterwards.
            bool bCreate = !File.Exists(m_DbFileName);

            // Cache Size is counted in database pages.
            string dbConnString = string.Format("data source=\"{0}\";Version=3;Cache Size=200000;", m_DbFileName);
            m_Connection = new SQLiteConnection(dbConnString);

            string dbPass = string.Format("Main-{0}", Settings.MachineToken);
            m_Connection.Open();

            if (bCreate)
            {
                // The flag is shared with the block database, so a new file on either side
                // triggers migration in OpenDatabase.
                m_bNewlyCreated = true;
                CreateMainDb();
            }
        }

        /// <summary>
        /// Creates and opens the database
        /// </summary>
        void OpenBlkDb()
        {
            m_BlkDbFileName = string.Format("{0}\\telmetra_blk_v7.db", PathUtils.TelmetraDbPath).Replace('\\', Path.DirectorySeparatorChar);

            bool bCreate = !File.Exists(m_BlkDbFileName);

            // With Synchronous=off SQLite does not wait for writes to reach disk, so a power loss
            // can lose recent block rows.
            string dbConnString = string.Format("data source=\"{0}\";Version=3;Cache Size=200000;Synchronous=off;", 
                m_BlkDbFileName);
            m_BlkConnection = new SQLiteConnection(dbConnString);

            string dbPass = string.Format("Blk-{0}", Settings.MachineToken);
            m_BlkConnection.Open();

            if (bCreate)
            {
                m_bNewlyCreated = true;
                CreateBlkDb();
            }
        }

        void CloseMainDb()
        {
            // A pending transaction is committed, not rolled back, so writes since the last Begin
            // survive a close.
            if (m_Transaction != null)
            {
                m_Transaction.Commit();
                m_Transaction = null;
            }

            // The connection field is nulled, so a second close from Dispose skips this block.
            if (m_Connection != null)
            {
                m_Connection.Close();
                m_Connection.Dispose();
                m_Connection = null;
            }
        }

        void CloseBlkDb()
        {
            if (m_BlkTransaction != null)
            {
                m_BlkTransaction.Commit();
                m_BlkTransaction = null;
            }

            if (m_BlkConnection != null)
            {
                m_BlkConnection.Close();
                m_BlkConnection.Dispose();
                m_BlkConnection = null;
            }
        }

        /// <summary>
        /// Migrate all v6 entries to v7 schema
        /// </summary>
        void MigrateV6ToV7()
        {
            // Files, sec hashes and blocks are migrated in this order, and the v6 database is
            // deleted only after all three have run.
            MigrateV6FileStore();
            MigrateV6SecStore();
            MigrateV6BlkStore();

            //
            // Delete the old database
            //
            string dbFile = PathUtils.TelmetraDbFile;
            try
            {
                if (File.Exists(dbFile))
                {
                    // A failed delete is ignored, so the old file may remain on disk.
                    File.Delete(dbFile);
                }
            }
            catch (Exception)
            {
            }
        }

        void MigrateV6BlkStore()
        {
            // Each of the 521 block tables is migrated in its own transaction, so a table's rows
            // are committed before the next one starts.
            for (int i=0; i < 521; ++i)
            {
                BeginTransactionBlk();
                MigrateV6BlkStore(i);
                EndTransactionBlk();
            }
        }

        /// <summary>
        /// Create the tables of the main database
        /// </summary>
        void CreateMainDb()
        {
            //
            // Paths: Return the fully qualified folder path of the file. In given, "C:\Temp\File.Txt",
            // retrun "C:\Temp" with folder id. Given "\File.txt" return "\" as path.
            // Path Id  |  FolderName   | LastTime  | SecHash
            // -------------------------------------------
            // 0            \                             0
            // 1            c:\                           0
            // 2            c:\Temp          
            //

            string sql_paths = "CREATE TABLE Paths (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, " +
                "Name TEXT NOT NULL, LastTime INTEGER NOT NULL, SecHash BLOB(20) NULL)";
            // 
            // Schema for FileSystem file table is
            //
            // FileName  |  Size      |  LastWrite  |  TemplateId
            // -------------------------------------------
            // README.txt  |  1         |  123456     |  1

            string sql_files = "CREATE TABLE FileSystem (FileId TEXT PRIMARY KEY NOT NULL, " +
                "LastTime INTEGER NOT NULL, Size INTEGER NOT NULL, TemplateId INTEGER NOT NULL, " +
                "BackupDone INTEGER NOT NULL, FileHash BLOB(32) NULL, SecHash BLOB(20) NULL)";

            //
            // FileStore: Permanent backup table containing all files files which are stored
            // or that are known to be present on the server. Used for quick checks on
            // whether to backup a given file, folder, conversation, drive etc...
            // FileHash  |   Size
            // -------------------------------------------
            // ABCDEF      |   1
            string sql_file_store = "CREATE TABLE FileStore (FileHash BLOB(32) PRIMARY KEY NOT NULL, Size INTEGER NOT NULL)";

            //
            // Sec block store is same as block store but keyed on Second hash (160 bits), the SecHash field
            // in the file system table above. It is only used for identifying conflicting files - which
            // are 2 different files with same Hash-256 - Makes it very unlikely.
            string sql_sec_store = "CREATE TABLE SecStore (SecHash BLOB(20) PRIMARY KEY NOT NULL, Size INTEGER NOT NULL)";

            //
            // Templates table. This table holds rows of all templates the user is entitled to.
            // It also holds whether the template has been updated is any application changed something.
            // An update is noticed by this client if the last updated date is different and a template
            // merge will be initiated.
            // 
            string sql_templates = "CREATE TABLE Templates (TemplateId INTEGER NOT NULL, Name TEXT NOT NULL, " +
                "Files INTEGER NOT NULL, Size INTEGER NOT NULL, DateUpdated INTEGER NOT NULL, " +
                "PRIMARY KEY(TemplateId))";

            //
            // Tmpl file store table. This table holds a local copy of all template files stored on the
            // server. A client always pulls it from the server before each release. Due to multi-
            // threaded application designs the list could have been outdated anyway. If the file is
            // not found in this store then it is always backed up and the table gets updated with
            // the information.
            //
            string sql_tmpl_store = "CREATE TABLE TmplStore (FileHash BLOB(32) PRIMARY KEY NOT NULL, " +
                "Size INTEGER NOT NULL, TemplateId INTEGER NOT NULL)";

            //
            // Generic bucket to store key-value pairs so we can save in database
            // New installations of v7 with database existing with v6 version will first wipe out
            // the database. After migration all information is in v7 database. Hence we
            // don't have to rely on INI file to keep information up to date.
            //
            string sql_info = "CREATE TABLE Info (Key TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY(Key))";

            SQLiteCommand cmd = new SQLiteCommand(m_Connection);
            try
            {
                // Tables are created one after another on one command. A failure stops the rest
                // and is passed to the caller, so OpenDatabase returns -1.
                cmd.CommandText = sql_paths;
                cmd.ExecuteNonQuery();

                cmd.CommandText = sql_files;
                cmd.ExecuteNonQuery();

                // Create FileStore and SecStore
                cmd.CommandText = sql_file_store;
                cmd.ExecuteNonQuery();

                cmd.CommandText = sql_sec_store;
                cmd.ExecuteNonQuery();

                cmd.CommandText = sql_templates;
                cmd.ExecuteNonQuery();

                cmd.CommandText = sql_tmpl_store;
                cmd.ExecuteNonQuery();

                cmd.CommandText = sql_info;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Create transient database with 521 tables for the 32byte hash for managing backup
        /// blocks for upload. Once backed up on the server, move the entries from here to 
        /// Main database.
        /// </summary>
        void CreateBlkDb()
        {
            // One table per index, BL000 to BL520, each keyed on the 32-byte hash.
            string sql_blocks = "CREATE TABLE BL{0:D3} (Hash BLOB(32) PRIMARY KEY NOT NULL, Size INTEGER NOT NULL)";
            string sql_info = "CREATE TABLE Info (Key TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY(Key))";

            SQLiteCommand cmd = new SQLiteCommand(m_BlkConnection);
            try
            {
                cmd.CommandText = sql_info;
                cmd.ExecuteNonQuery();

                //
                // 521 block tables
                //
                for (int i = 0; i < 521; ++i)
                {
                    cmd.CommandText = string.Format(sql_blocks, i);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        void LoadPaths()
        {
            SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Paths", m_Connection);
            SQLiteDataReader reader = null;

            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    FSItem item = new FSItem();
                    
                    item.PathId = (Int64)(reader["Id"]);
                    item.LastTime = (Int64)(reader["LastTime"]);
                    item.Name = (string)(reader["Name"]);
                    
                    if (reader["SecHash"] == DBNull.Value)
                        item.SecHash = null;
                    else
                        item.SecHash = (byte[])(reader["SecHash"]);

                    item.Type = FSItemType.Folder;

                    long id = item.PathId;
                    // Tracks the highest stored id so GetPathID never hands out an id already
                    // loaded.
                    if (id > m_MaxPathId) {
                        m_MaxPathId = id;
                    }
                   
                    m_PathIds[item.PathId] = item;
                    // A duplicate Name overwrites the earlier entry in the name map, while both
                    // stay in the id map.
                    m_PathNames[item.Name] = item;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer has nothing left to do after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                DisposeUnmanaged();
            }

            return;
        }
        #endregion Private Functions
    }
}
