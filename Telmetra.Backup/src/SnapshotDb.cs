/*
 * Records one file-system snapshot in a new SQLite database: folders, files, reparse points and
 * key/value info each go to their own table. CreateDb must succeed first, because every Add call
 * goes through CheckTransactions, which uses the open connection. CheckTransactions opens one
 * shared transaction and commits it after a large batch of rows. CloseDb or Dispose commits
 * whatever is still pending and closes the connection. Counters for folders, files and total size
 * grow only when an insert succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using Telmetra.Data;

namespace Telmetra.Backup
{
   class SnapshotDb : IDisposable
   {
      /// <summary>
      /// Running totals for the snapshot. Each is incremented only after its insert succeeds, and
      /// AddFile also adds each file's Size to m_TotalSize.
      /// </summary>
      Int64 m_TotalFolders;
      Int64 m_TotalFiles;
      Int64 m_TotalSize;
      /// <summary>
      /// Rows inserted since the current transaction began. CheckTransactions reads it to decide
      /// when to commit, and resets it to zero whenever a new transaction starts.
      /// </summary>
      Int32 m_TxnCount;

      string m_DbFileName;
      List<string> m_Volumes;
      
      SQLiteConnection m_Connection;
      /// <summary>
      /// Opened lazily by the first Add call and kept open across many inserts, so rows are written
      /// in large batches rather than one implicit transaction per statement.
      /// </summary>
      SQLiteTransaction m_Transaction;

      public SnapshotDb()
      {
         m_DbFileName = null;
         m_Connection = null;
         m_Transaction = null;
         m_Volumes = null;

         m_TotalFiles = 0;
         m_TotalFolders = 0;
         m_TotalSize = 0;

         m_TxnCount = 0;
      }

      ~SnapshotDb()
      {
         Dispose(false);
      }

      void Cleanup()
      {
         // Dispose commits pending rows rather than roll them back. Work that was not committed
         // through CloseDb is still saved. The finalizer leaves the connection and transaction,
         // which may be finalized already, to their own finalizers.
         if (m_Transaction != null)
         {
            m_Transaction.Commit();
            m_Transaction = null;
         }

         if (m_Connection != null)
         {
            m_Connection.Close();
            m_Connection = null;
         }
      }

      /// <summary>
      /// Returns 0 on success, or -1 if the connection cannot be opened or any table cannot be
      /// created. The tables use plain CREATE TABLE, so a file that already holds them makes table
      /// creation fail.
      /// </summary>
      public Int32 CreateDb(string dbFileName)
      {
         m_DbFileName = dbFileName;

         // Create the database

         string strDbConnect = string.Format(
               "data source=\"{0}\";Version=3;Cache Size=50000;",
               dbFileName);

         try
         {
            m_Connection = new SQLiteConnection(strDbConnect);

            m_Connection.Open();
         }
         catch (Exception e)
         {
            Console.WriteLine("Exception {0}", e);
            return -1;
         }

         string sqlInfo =
                   "CREATE TABLE Info (Key TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY(Key))";

         // Paths.Id is not auto-assigned: AddFolder supplies it from the item's PathId, and
         // Files.PathId refers back to it. A folder's Id and the PathId of its files must
         // therefore come from the same numbering.
         string sqlPaths =
               "CREATE TABLE Paths (Id INTEGER PRIMARY KEY NOT NULL, Name TEXT NOT NULL, " +
               "Attribs INTEGER NOT NULL, CreateTime INTEGER NOT NULL, LastTime INTEGER NOT NULL, " +
               "SecHash BLOB(20) NULL)";


         string sqlFiles =
             "CREATE TABLE Files (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, " +
             "PathId INTEGER NOT NULL, Name TEXT NOT NULL, Size INTEGER NOT NULL, " +
             "Attribs INTEGER NOT NULL, CreateTime INTEGER NOT NULL, LastTime INTEGER NOT NULL, " +
             "SecHash BLOB(20) NULL, FileHash BLOB(32) NOT NULL, TemplId INTEGER NULL, CONSTRAINT \"fk_file_path\" " +
             "FOREIGN KEY (PathId) REFERENCES Paths (Id) ON DELETE RESTRICT ON UPDATE RESTRICT)";


         string sqlReparse =
            "CREATE TABLE Reparse (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, Name TEXT NOT NULL, " +
            "Target TEXT NOT NULL, Type TEXT NOT NULL, Attribs INTEGER NOT NULL, CreateTime INTEGER NOT NULL, " +
            "LastTime INTEGER NOT NULL, SecHash BLOB(20) NULL)";


         // create tables to store snapshot data

         using (SQLiteCommand cmd = new SQLiteCommand())
         {
            cmd.Connection = m_Connection;

            // If any table fails, the connection is closed and cleared, so a later Add call needs
            // a new successful CreateDb.
            try
            {
               cmd.CommandText = sqlInfo;
               cmd.ExecuteNonQuery();

               cmd.CommandText = sqlPaths;
               cmd.ExecuteNonQuery();

               cmd.CommandText = sqlFiles;
               cmd.ExecuteNonQuery();

               cmd.CommandText = sqlReparse;
               cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
               Console.WriteLine("Exception {0}", e);
               m_Connection.Close();
               m_Connection.Dispose();
               m_Connection = null;
               return -1;
            }
         }

         return 0;       // all is OK

      }

      /// <summary>
      /// Commits pending rows, then closes and disposes the connection. Both fields are cleared, so
      /// a second call or a later Dispose does nothing.
      /// </summary>
      public Int32 CloseDb()
      {
         if (m_Transaction != null)
         {
            m_Transaction.Commit();
            m_Transaction = null;
         }

         if (m_Connection != null)
         {
            m_Connection.Close();
            m_Connection.Dispose();
            m_Connection = null;
         }

         return 0;
      }

      // folder/path table entry
      public Int32 AddFolder(FSItem fsItem)
      {
         // Starts the batch transaction, or rolls it over, before the insert.
         CheckTransactions();

         string strSql =
           "INSERT INTO Paths (Id, Name, Attribs, CreateTime, LastTime, SecHash) " +
           "VALUES(@id, @name, @attr, @ctime, @ltime, @secHash)";

         using (SQLiteCommand cmd = new SQLiteCommand(strSql, m_Connection))
         {
            string name = fsItem.Name;

            // Drops a trailing backslash except on a bare drive root. C:\Data\ becomes C:\Data,
            // while C:\ has length 3 and is kept as is.
            if (name.Length > 3 && name.EndsWith("\\"))
               name = name.Substring(0, name.Length - 1);

            cmd.Parameters.AddWithValue("@id", fsItem.PathId);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@attr", fsItem.Attribs);
            cmd.Parameters.AddWithValue("@ctime", fsItem.CreateTime);
            cmd.Parameters.AddWithValue("@ltime", fsItem.LastTime);
            cmd.Parameters.AddWithValue("@secHash", fsItem.SecHash);

            // A failed insert, such as a repeated Id, returns -1 and leaves the counters
            // unchanged. The transaction stays open for later rows.
            try
            {
               cmd.ExecuteNonQuery();
               m_TxnCount += 1;
               m_TotalFolders += 1;
            }
            catch (Exception)
            {
               return -1;
            }
         }

         return 0;
      }

      // file table entry
      public Int32 AddFile(FSItem fsItem)
      {
         CheckTransactions();

         string strSql =
           "INSERT INTO Files (PathId, Name, Size, Attribs, CreateTime, LastTime, SecHash, FileHash, TemplId) " +
           "VALUES(@pathId, @name, @size, @attributes, @createTime, @lastTime, @secHash, @fileHash, @templId)";

         using (SQLiteCommand cmd = new SQLiteCommand(strSql, m_Connection))
         {
            // Only the last path component is stored here; the folder is linked through PathId.
            string fileName = PathUtils.GetFileName(fsItem.Name);

            Int32 templateId = fsItem.TemplateId;

            cmd.Parameters.AddWithValue("@pathId", fsItem.PathId);
            cmd.Parameters.AddWithValue("@name", fileName);
            cmd.Parameters.AddWithValue("@size", fsItem.Size);
            cmd.Parameters.AddWithValue("@attributes", fsItem.Attribs);
            cmd.Parameters.AddWithValue("@createTime", fsItem.CreateTime);
            cmd.Parameters.AddWithValue("@lastTime", fsItem.LastTime);
            cmd.Parameters.AddWithValue("@secHash", fsItem.SecHash);
            cmd.Parameters.AddWithValue("@fileHash", fsItem.FileHash);

            // A negative TemplateId means no template, and the parameter is bound as null so the
            // nullable TemplId column stays empty.
            if (templateId >= 0)
               cmd.Parameters.AddWithValue("@templId", templateId);
            else
               cmd.Parameters.AddWithValue("@templId", null);

            try
            {
               cmd.ExecuteNonQuery();
               m_TxnCount += 1;
               m_TotalFiles += 1;
               m_TotalSize += fsItem.Size;
            }
            catch (Exception)
            {
               return -1;
            }
         }

         return 0;
      }

      public Int32 AddReparsePoint(ReparsePoint rpItem)
      {
         CheckTransactions();

         string strSql =
            "INSERT INTO Reparse (Name, Target, Type, Attribs, CreateTime, LastTime, SecHash) " +
            "VALUES(@name, @target, @type, @attr, @cTime, @lTime, @secHash)";
         
         using (SQLiteCommand cmd = new SQLiteCommand(strSql, m_Connection))
         {
            cmd.Parameters.AddWithValue("@name", rpItem.Name);
            cmd.Parameters.AddWithValue("@target", rpItem.TargetName);
            cmd.Parameters.AddWithValue("@type", rpItem.TagType);
            cmd.Parameters.AddWithValue("@attr", rpItem.Attribs);
            cmd.Parameters.AddWithValue("@cTime", rpItem.CreateTime);
            cmd.Parameters.AddWithValue("@lTime", rpItem.LastTime);
            cmd.Parameters.AddWithValue("@secHash", rpItem.SecHash);

            try
            {
               cmd.ExecuteNonQuery();
               m_TxnCount += 1;
               m_TotalFolders += 1;
            }
            catch (Exception)
            {
               return -1;
            }
         }

         return 0;
      }

      /// <summary>
      /// Info.Key is the primary key, so adding the same key twice fails inside the catch and the
      /// first value is kept. The method reports nothing either way.
      /// </summary>
      public void AddInfo(string key, string val)
      {
         CheckTransactions();

         string strSql = "INSERT INTO Info (Key, Value) VALUES(@key, @val)";
         
         using (SQLiteCommand cmd = new SQLiteCommand(strSql, m_Connection))
         {
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@val", val);

            try
            {
               cmd.ExecuteNonQuery();
               m_TxnCount += 1;
            }
            catch (Exception)
            {
               // may have duplicate key; just ignore
            }
         }
      }

      public Dictionary<string, string> GetInfo()
      {
         return null;
      }

      public string GetInfo(string key)
      {
         return "";
      }

      /// <summary>
      /// On the first call it only begins a transaction. After that, the counter equals the number
      /// of rows inserted so far, so the call after the 100001st successful row commits and begins
      /// a new transaction. Each batch therefore holds 100001 rows, and the last partial batch
      /// waits for CloseDb or Dispose.
      /// </summary>
      void CheckTransactions()
      {
         if (m_Transaction == null)
         {
            m_Transaction = m_Connection.BeginTransaction();
            m_TxnCount = 0;
            return;
         }

         if (m_TxnCount > 100000)
         {
            m_Transaction.Commit();
            m_Transaction = null;

            m_Transaction = m_Connection.BeginTransaction();
            m_TxnCount = 0;
         }
      }

      /// <summary>
      /// Dispose() passes true and then suppresses finalization, so an object disposed explicitly
      /// is not revisited by the finalizer.
      /// </summary>
      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
         if (disposing)
            Cleanup();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }
}
