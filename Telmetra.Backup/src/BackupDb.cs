/*
 * Keeps the backup catalog in one SQLite file under PathUtils.TelmetraDbPath, and creates the
 * folder, the file and the full schema on first open. OpenDatabase must run first, because every
 * other method builds its commands on the single connection it stores. File rows in FileSystem
 * point to folder rows in Paths, so a full path is turned into a path id through GetPathID before
 * files are looked up or added. Content hashes are kept in FileStore for whole files, in one of
 * 513 numbered BLnnn tables for blocks (chosen by the index LoadBlockTable stores), and in
 * Security for 20-byte hashes. Database errors inside the commands are caught and reported as -1,
 * null or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Telmetra.Data;
using Telmetra.Data.WebApi;

namespace Telmetra.Backup
{
  class BackupFile
  {
    public string FileName;
    public int PathId;
    public long FileSize;
    public bool UseVSS;
  }

  /// <summary>
  /// In-memory copy of one FileSystem row, filled by DoesFileExist and written back by
  /// UpdateFile(FileEntry), which finds the row by Id.
  /// </summary>
  class FileEntry
  {
    public long Id;
    public long PathId;
    public String Name;
    public long LastTime;
    public bool BackupDone;
    public long Size;
    /// <summary>
    /// Null while the row's FileHash column is NULL, as it is after AddNewFile; otherwise it holds
    /// the 32-byte hash that UpdateFile stores.
    /// </summary>
    public byte[] FileHash;
  }

  class BackupDb : IDisposable
  {
    #region Variables

    string                m_DbFileName;
    /// <summary>
    /// Set only when OpenDatabase had to create the file and its schema.
    /// </summary>
    bool                  bDatabaseIsNew;
    bool                  bBlockTableLoaded;
    /// <summary>
    /// Index of the BLnnn table that DoesBlockExist and AddBlock address; it is -1 until
    /// LoadBlockTable sets it.
    /// </summary>
    int                   iBlockTableIndex;
    /// <summary>
    /// The one connection shared by every command; null until OpenDatabase opens it and again after
    /// Dispose.
    /// </summary>
    SQLiteConnection      m_Connection;
    SQLiteTransaction     m_Transaction;
    #endregion
          
    #region Public methods
    #region Constructor

    public BackupDb()
    {
      m_Connection = null;
      m_Transaction = null;
      bDatabaseIsNew = false;
      bBlockTableLoaded = false;
      iBlockTableIndex = -1;
    }

    #endregion
    #region Database Operations

    /// <summary>
    /// Returns 0 on success and -1 if opening or schema creation throws; the exception is written
    /// to the console.
    /// </summary>
    public int OpenDatabase([MarshalAs(UnmanagedType.U1)] bool bNoLoadTempls)
    {
      // If our db folder does not exist, create it
      if (!System.IO.Directory.Exists(PathUtils.TelmetraDbPath))
      {
        System.IO.Directory.CreateDirectory(PathUtils.TelmetraDbPath);
      }
 
      // The file name is fixed, so every BackupDb opens the same database file inside the Telmetra
      // database folder.
      string dbFileName = string.Format("{0}\\TelmetraV7.db", PathUtils.TelmetraDbPath);
      m_DbFileName = dbFileName;

      // Check if the db file does not exist, we will create it
      bool bCreate = !System.IO.File.Exists(dbFileName);

      // bCreate has to be decided before Open, because opening a SQLite connection to a missing
      // file creates an empty one, and the schema step would then be skipped. The path is quoted
      // so that spaces or semicolons in it stay part of one value.
      string cs = string.Format("data source=\"{0}\";Version=3;", m_DbFileName);

      // Open the database
      try
      {
        m_Connection = new SQLiteConnection(cs);
        m_Connection.Open();
      }
      catch (Exception ex)
      {
        Console.WriteLine("Exception {0}", ex);
        return -1;
      }

      // Create database tables and blockTable
      if (bCreate)
      {
        try
        {
          // The flag is set before CreateDatabase, so it stays set even if schema creation throws
          // part way through.
          bDatabaseIsNew = true;
          CreateDatabase();
        }
        catch (Exception ex)
        {
          Console.WriteLine("Exception {0}", ex);
          return -1;
        }
      }

      // We are done
      return 0;
    }

    /// <summary>
    /// Closes and releases the connection once; the null check and the reset make any later call do
    /// nothing.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (m_Connection != null)
      {
        m_Connection.Close();
        m_Connection.Dispose();
        m_Connection = null;
      }
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    public int CloseDatabase([MarshalAs(UnmanagedType.U1)] bool bSave)
    {
      return -1;
    }

    public void BeginTransaction()
    {

    }

    public void EndTransaction()
    {

    }

    /// <summary>
    /// Records idx as the block table that DoesBlockExist and AddBlock address; for example, idx 42
    /// selects BL042. The schema holds indexes 0 to 512.
    /// </summary>
    public int LoadBlockTable(int idx, [MarshalAs(UnmanagedType.U1)] bool bSkipLoad)
    {
      iBlockTableIndex = idx;
      bBlockTableLoaded = true;

      return -1;
    }

    public void SaveBlockTable()
    {

    }

    #endregion
    #region Path Operations

    /// <summary>
    /// Looks up the id of a folder in Paths and inserts the folder when it is missing, returning
    /// the new id, so an unknown folder is never reported as absent; -1 means a database error.
    /// </summary>
    public int GetPathID(string path)
    {
      SQLiteCommand cmd = new SQLiteCommand("SELECT Id FROM Paths WHERE Name=@path", m_Connection);
      cmd.Parameters.AddWithValue("@path", path);

      try
      {
        object o = cmd.ExecuteScalar();
        if (o == null)
        {
          // Need to add a new path
          cmd.CommandText = "INSERT INTO Paths (Name) VALUES(@path)";
          cmd.ExecuteNonQuery();
          // LastInsertRowId is tracked per connection, so it is the AUTOINCREMENT Id this INSERT
          // just created; Convert.ToInt32 throws above int.MaxValue, and the catch turns that into
          // -1.
          return Convert.ToInt32(m_Connection.LastInsertRowId);
        }

        return Convert.ToInt32(o);
      }
      catch (Exception)
      {
        return -1;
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
    /// Returns the folder name for a Paths id, null when no row matches (ExecuteScalar yields null
    /// and the cast passes it through) or when the query fails.
    /// </summary>
    public string GetPath(int pathId)
    {
      SQLiteCommand cmd = new SQLiteCommand("SELECT Name FROM Paths WHERE Id=@pathId", m_Connection);
      cmd.Parameters.AddWithValue("@pathId", pathId);

      try
      {
        string res = (string)cmd.ExecuteScalar();
        return res;
      }
      catch (Exception)
      {
        return null;
      }
      finally
      {
        if (cmd != null)
        {
          cmd.Dispose();
        }
      }
    }

    public int GetMaxPathID()
    {
      return -1;
    }

    #endregion
    #region File Operations

    /// <summary>
    /// Looks up a file by folder id and name and returns its row as a FileEntry; it returns null
    /// both when the file is absent and when any read fails, so callers cannot tell the two cases
    /// apart.
    /// </summary>
    public FileEntry DoesFileExist(long pathId, string fileName)
    {
      SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM FileSystem WHERE PathId=@pathId AND Name=@name",
                                            m_Connection);
      cmd.Parameters.AddWithValue("@pathId", pathId);
      cmd.Parameters.AddWithValue("@name", fileName);

      SQLiteDataReader res = null;

      try
      {
        // SingleRow asks for one row; if several rows share the folder and name, only the first
        // one read is returned.
        res = cmd.ExecuteReader(CommandBehavior.SingleRow);

        if (res.Read())
        {
          FileEntry entFile = new FileEntry();

          entFile.Id = Convert.ToInt64(res["Id"]);
          entFile.BackupDone = Convert.ToBoolean(res["BackupDone"]);

          // A NULL FileHash column comes back as DBNull, which cannot be cast to byte[], so it is
          // mapped to null.
          if (res["FileHash"] == System.DBNull.Value)
          {
            entFile.FileHash = null;
          }
          else
          {
            entFile.FileHash = (Byte[])res["FileHash"];
          }

          entFile.LastTime = Convert.ToInt64(res["LastTime"]);
          entFile.PathId = Convert.ToInt32(res["PathId"]);
          entFile.Size = Convert.ToInt64(res["Size"]);
          entFile.Name = (string)res["Name"];

          return entFile;
        }

        return null;
      }
      catch (Exception)
      {
        return null;
      }
      finally
      {
        if (res != null)
        {
          res.Close();
          res.Dispose();
        }

        if (cmd != null)
        {
          cmd.Dispose();
        }
      }
    }

    /// <summary>
    /// Splits a NUL-terminated full path into folder and file name. Because GetPathID inserts
    /// unknown folders, this lookup can add a Paths row even when the file itself is not found. If
    /// GetPathID fails, pathId -1 matches no row and null is returned.
    /// </summary>
    unsafe public FileEntry DoesFileExist(char* filePathName)
    {
      string path = new String(filePathName);
      int pathId;
      string folder = PathUtils.GetDirectoryName(path);
      string filename = PathUtils.GetFileName(path);
      pathId = GetPathID(folder);
      return DoesFileExist(pathId, filename);
    }

    /// <summary>
    /// Inserts a FileSystem row with BackupDone 0 and no FileHash, and returns 0, or -1 if the
    /// insert throws.
    /// </summary>
    public int AddNewFile(long pathId, string fileName, long fileTime, long fileSize)
    {
      SQLiteCommand cmd = new SQLiteCommand("INSERT INTO FileSystem (PathId, Name, Size, LastTime, BackupDone) " +
                                            "VALUES(@pathId, @name, @size, @lastTime, 0)", m_Connection);
      cmd.Parameters.AddWithValue("@pathId", pathId);
      cmd.Parameters.AddWithValue("@name", fileName);
      cmd.Parameters.AddWithValue("@size", fileSize);
      cmd.Parameters.AddWithValue("@lastTime", fileTime);

      try
      {
        cmd.ExecuteNonQuery();
        return 0;
      }
      catch (Exception)
      {
        return -1;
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
    /// Finds the file by its full path and overwrites its backup state; nothing happens if the file
    /// has no row. fileHash must point to at least 32 readable bytes, which are copied into the
    /// entry's own array before the write.
    /// </summary>
    unsafe public void UpdateFile(char* filePathName, long fileTime, long fileSize, [MarshalAs(UnmanagedType.U1)] bool backupDone, byte* fileHash)
    {
      FileEntry entFile = this.DoesFileExist(filePathName);
      if (entFile != null)
      {
        entFile.BackupDone = backupDone;
        if (entFile.FileHash == null)
        {
          // Entries read with a NULL hash get a 32-byte buffer for Marshal.Copy to fill; an array
          // already read from the row is overwritten in place.
          entFile.FileHash = new byte[32];
        }
        Marshal.Copy((System.IntPtr)fileHash, entFile.FileHash, 0, 32);
        entFile.Size = fileSize;
        entFile.LastTime = fileTime;
        UpdateFile(entFile);
      }
    }

    /// <summary>
    /// Writes LastTime, BackupDone, Size and FileHash back to the row with entFile.Id, leaving Name
    /// and PathId unchanged; any error is swallowed and the method returns no status.
    /// </summary>
    public void UpdateFile(FileEntry entFile)
    {
      SQLiteCommand cmd = new SQLiteCommand("UPDATE FileSystem SET LastTime=@lastTime, BackupDone=@done, Size=@size, " +
                                            "FileHash=@fHash WHERE Id=@fileId", m_Connection);
      cmd.Parameters.AddWithValue("@fileId", entFile.Id);
      cmd.Parameters.AddWithValue("@lastTime", entFile.LastTime);
      cmd.Parameters.AddWithValue("@size", entFile.Size);
      cmd.Parameters.AddWithValue("@done", entFile.BackupDone);
      cmd.Parameters.AddWithValue("@fHash", entFile.FileHash);
      try
      {
        cmd.ExecuteNonQuery();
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
    #endregion
    #region Block Operations

    /// <summary>
    /// Reports whether a 32-byte block hash is already in the current BLnnn table, named from
    /// iBlockTableIndex (index 5 gives BL005), so LoadBlockTable must have run first. Any query
    /// error also yields false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public bool DoesBlockExist(byte* blockHash)
    {
      byte[] blockId = new byte[32];
      Marshal.Copy((System.IntPtr)blockHash, blockId, 0, 32);
      // A table name cannot be bound as a parameter, so only the integer index is formatted into
      // the SQL, while the hash stays a parameter.
      SQLiteCommand cmd = new SQLiteCommand(string.Format("SELECT Size FROM BL{0:D3} WHERE Hash=@hash",
                                            iBlockTableIndex), m_Connection);
      cmd.Parameters.AddWithValue("@hash", blockId);

      try
      {
        object o = cmd.ExecuteScalar();
        if (o == null)
        {
          return false;
        }

        return true;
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
    /// Adds a block hash and its size to the current BLnnn table. Hash is the primary key, so
    /// adding a hash already present fails, the error is discarded, and the first row's size is
    /// kept.
    /// </summary>
    unsafe public void AddBlock(byte* blockHash, int size)
    {
      byte[] blockId = new byte[32];
      Marshal.Copy((System.IntPtr)blockHash, blockId, 0, 32);
      SQLiteCommand cmd = new SQLiteCommand(string.Format("INSERT INTO BL{0:D3} (Hash, Size) VALUES(@hash, @size)", 
                                            iBlockTableIndex), m_Connection);
      cmd.Parameters.AddWithValue("@hash", blockId);
      cmd.Parameters.AddWithValue("@size", size);

      try
      {
        cmd.ExecuteNonQuery();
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

    #endregion
    #region File store operations

    /// <summary>
    /// Records a whole-file hash and size in FileStore; a duplicate hash violates the primary key,
    /// and that error is dropped like any other insert error.
    /// </summary>
    unsafe public void AddFileWithHash(byte* fileHash, long fileSize)
    {
      byte[] fHash = new byte[32];
      Marshal.Copy((System.IntPtr)fileHash, fHash, 0, 32);
      SQLiteCommand cmd = new SQLiteCommand("INSERT INTO FileStore (Hash, Size) VALUES(@hash, @size)", m_Connection);
      cmd.Parameters.AddWithValue("@hash", fHash);
      cmd.Parameters.AddWithValue("@size", fileSize);

      try
      {
        cmd.ExecuteNonQuery();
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
    /// True only when the hash is stored and its recorded size equals fileSize: a stored 4096
    /// matches 4096 but not 4097. Missing rows and errors both give false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public bool DoesFileExistWithHash(byte* fileHash, long fileSize)
    {
      byte[] fHash = new byte[32];
      Marshal.Copy((System.IntPtr)fileHash, fHash, 0, 32);
      SQLiteCommand cmd = new SQLiteCommand("SELECT Size FROM FileStore WHERE Hash=@hash", m_Connection);
      cmd.Parameters.AddWithValue("@hash", fHash);

      try
      {
        object o = cmd.ExecuteScalar();
        if (o == null)
        {
          return false;
        }

        return (Convert.ToInt64(o) == fileSize);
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
    /// Returns the FileStore size for a hash and sets *found. A missing hash and a query error both
    /// return -1 with *found false, so *found, not the size, tells the cases apart. found must
    /// point to writable memory.
    /// </summary>
    unsafe public long GetFileSize(byte* fileHash, bool* found)
    {
      byte[] fHash = new byte[32];
      Marshal.Copy((System.IntPtr)fileHash, fHash, 0, 32);
      SQLiteCommand cmd = new SQLiteCommand("SELECT Size FROM FileStore WHERE Hash=@hash", m_Connection);
      cmd.Parameters.AddWithValue("@hash", fHash);

      try
      {
        object o = cmd.ExecuteScalar();
        if (o == null)
        {
          *found = false;
          return -1;
        }

        long fSize = Convert.ToInt64(o);
        *found = true;
        return fSize;
      }
      catch (Exception)
      {
        *found = false;
        return -1;
      }
      finally
      {
        if (cmd != null)
        {
          cmd.Dispose();
        }
      }
    }
    #endregion
    #region Security Block Operations

    /// <summary>
    /// Same check as DoesBlockExist, but against the single Security table and with 20-byte hashes,
    /// so blockHash must point to at least 20 readable bytes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public bool DoesSecBlockExist(byte* blockHash)
    {
      byte[] blockId = new byte[20];
      Marshal.Copy((System.IntPtr)blockHash, blockId, 0, 20);
      SQLiteCommand cmd = new SQLiteCommand("SELECT Size FROM Security WHERE Hash=@hash", m_Connection);
      cmd.Parameters.AddWithValue("@hash", blockId);

      try
      {
        object o = cmd.ExecuteScalar();
        if (o == null)
        {
          return false;
        }

        return true;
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
    /// Inserts a 20-byte hash and its size into Security; a duplicate fails on the primary key and
    /// is ignored.
    /// </summary>
    unsafe public void AddSecBlock(byte* blockHash, int size)
    {
      byte[] blockId = new byte[20];
      Marshal.Copy((System.IntPtr)blockHash, blockId, 0, 20);
      SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Security (Hash, Size) VALUES(@hash, @size)", m_Connection);
      cmd.Parameters.AddWithValue("@hash", blockId);
      cmd.Parameters.AddWithValue("@size", size);

      try
      {
        cmd.ExecuteNonQuery();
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
    #endregion
    #region Templates

    unsafe public int DoesFileExistInTemplate(byte* fileHash, long fileSize)
    {
      return -1;
    }
    #endregion

    #region Template Operations

    /// <summary>
    /// Reads every Templates row into a list. If any row throws while being read, reading stops and
    /// the rows already read are returned, so an error yields a partial or empty list rather than
    /// an exception.
    /// </summary>
    public List<Template> GetTemplates()
    {
      List<Template> listTemplates = new List<Template>();
      SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Templates", m_Connection);
      SQLiteDataReader res = null;

      try
      {
        res = cmd.ExecuteReader();

        while (res.Read())
        {
          Template t = new Template();

          t.Id = Convert.ToInt32(res["TemplateId"]);
          t.Name = res["Name"].ToString();
          t.Files = Convert.ToInt32(res["Files"]);
          t.Size = Convert.ToInt64(res["Size"]);
          var dt = res.GetDateTime(res.GetOrdinal("DateUpdated"));
          // DateUpdated is converted to UTC before it is held in the Template.
          t._DateUpdated = dt.ToUniversalTime();

          listTemplates.Add(t);
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        if (res != null)
        {
          res.Close();
          res.Dispose();
        }

        if (cmd != null)
        {
          cmd.Dispose();
        }
      }

      return listTemplates;
    }

    /// <summary>
    /// Inserts a template under its own id and returns 0. TemplateId is the primary key, so an id
    /// already present fails and returns -1, as does any other error.
    /// </summary>
    public int AddTemplate(Template templ)
    {
      SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Templates (TemplateId, Name, Files, Size, DateUpdated) " +
                                            "VALUES(@id, @name, @files, @size, @updated)", m_Connection);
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

    /// <summary>
    /// Rewrites the name, counts and date of the row with templ.Id; returns 0 whenever the
    /// statement runs, even if no row has that id, and -1 on error.
    /// </summary>
    public int UpdateTemplate(Template templ)
    {
      SQLiteCommand cmd = new SQLiteCommand("UPDATE Templates SET Name=@name, Files=@files, Size=@size, DateUpdated=@updated " +
                                            "WHERE TemplateId=@id", m_Connection);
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

    #endregion
    #endregion

    #region Database creation

    /// <summary>
    /// Builds the whole schema on the open connection, one statement at a time; exceptions are not
    /// caught here and reach OpenDatabase, which returns -1.
    /// </summary>
    void CreateDatabase()
    {
      int index;
      // Info table
      string info = "CREATE TABLE Info (Key TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY(Key))";

			// Sync tables
			string paths = "CREATE TABLE Paths (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, Name TEXT NOT NULL)";
      // FileHash is the only nullable column in this table, which is why DoesFileExist checks it
      // for DBNull.
      string fileInfo = "CREATE TABLE FileSystem (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, " +
                                                 "PathId INTEGER NOT NULL, Name TEXT NOT NULL, Size INTEGER NOT NULL, BackupDone INTEGER NOT NULL, " +
                                                 "LastTime INTEGER NOT NULL, FileHash BLOB(32) NULL, CONSTRAINT \"fk_file_path\" " +
                                                 "FOREIGN KEY (PathId) REFERENCES Paths (Id) ON DELETE RESTRICT ON UPDATE RESTRICT)";
      string fileStore = "CREATE TABLE FileStore (Hash BLOB(32) PRIMARY KEY NOT NULL, Size INTEGER NOT NULL)";
      string sec = "CREATE TABLE Security (Hash BLOB(20) PRIMARY KEY NOT NULL, Size INTEGER NOT NULL)";
      // {0:D3} pads the index to three digits, so index 7 gives BL007 and index 512 gives BL512.
      string blockTableFmt = "CREATE TABLE BL{0:D3} (Hash BLOB(32) PRIMARY KEY NOT NULL, Size INTEGER NOT NULL)";
			string templates = "CREATE TABLE Templates (TemplateId INTEGER NOT NULL, Name TEXT NOT NULL, " +
												 "Files INTEGER NOT NULL, Size INTEGER NOT NULL, DateUpdated INTEGER NOT NULL, PRIMARY KEY(TemplateId))";

      SQLiteCommand cmd = new SQLiteCommand();
      cmd.Connection = m_Connection;
      try
      {
        // Execute the commands
        cmd.CommandText = info;
        cmd.ExecuteNonQuery();
				cmd.CommandText = paths;
				cmd.ExecuteNonQuery();
				cmd.CommandText = fileInfo;
				cmd.ExecuteNonQuery();
        cmd.CommandText = fileStore;
        cmd.ExecuteNonQuery();
        cmd.CommandText = sec;
        cmd.ExecuteNonQuery();
        cmd.CommandText = templates;
        cmd.ExecuteNonQuery();

        // Creates 513 block tables, BL000 through BL512, matching the names DoesBlockExist and
        // AddBlock build from iBlockTableIndex.
        for (index = 0; index < 513; index++)
        {
          cmd.CommandText = string.Format(blockTableFmt, index);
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
    #endregion

  }
}
