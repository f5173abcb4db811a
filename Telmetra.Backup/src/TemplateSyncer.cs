using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmetra.Data;
using Telmetra.Data.WebApi;

namespace Telmetra.Backup
{
	// TemplateSyncer
	// Checks if a template needs updating and does it

	class TemplateSyncer
	{
		// Members
		public ClientDbV7 m_ClientDb;
		private string m_AuthToken;
		private string m_LogFileName;
		private Telmetra.Data.WebApi.Template m_OsTemplate;
		private List<Telmetra.Data.WebApi.Template> m_DbTemplates;
		private List<Telmetra.Data.WebApi.Template> m_DetectedTemplates;

		// Constructor
		public TemplateSyncer(string authToken)
		{
			m_ClientDb = null;
			m_AuthToken = authToken;
		}

		// Interface
		public int DoSync()
		{
			string logPath;
			string logFile;

			logPath = PathUtils.TelmetraDataPath;
			// The log is deleted at every start so it holds only the latest run. If deletion
			// fails, new lines are appended to the old file.
			logFile = String.Format("{0}\\templ.sync.log", logPath);
			m_LogFileName = logFile;

			// Reset the log
			if (File.Exists(logFile))
			{
				try
				{
					File.Delete(m_LogFileName);
				}
				catch (System.Exception)
				{
					// It's just a log file
				}
			}

			WriteToLog("Telmetra Template Syncer Started");

			int ret = 0;

			// An exception from RunSync is logged and returns -1.
			try
			{
				ret = RunSync();
			}
			catch (System.Exception e)
			{
				String errmsg = String.Format("Exception occurred while updating a template\n{0}",e);
				WriteToLog(errmsg);
				ret = -1;
			}

			WriteToLog("Telmetra Template Syncer Finished");

			return ret;
		}

		private int RunSync()
		{
			bool openedHere = false;

			// Update the template check time
			// The check time is stored before any work, so it moves forward even when the sync
			// fails. TemplSyncTime is set only on success.
			Settings.TemplCheckTime = Lib.Utilities.CurrentTime();

			// openedHere marks a database opened here. Only that one is closed, disposed and let go
			// here, so the next run opens its own again; a database assigned to m_ClientDb by the
			// caller stays open.
			if (m_ClientDb == null)
			{
				openedHere = true;
				m_ClientDb = new ClientDbV7();

				if (m_ClientDb.OpenDatabase(true) < 0)
				{
					WriteToLog("Failed to open client db");
					if (m_ClientDb != null)
					{
						m_ClientDb.Dispose();
						m_ClientDb = null;
					}
					return -1;
				}
			}

			// Get the list of templates in db
			m_DbTemplates = m_ClientDb.GetTemplates();
			m_OsTemplate = Telmetra.Lib.Detector.GetOsInfo();
			m_DetectedTemplates = Telmetra.Lib.Detector.ListSoftwareTemplates();

			// Template for it go first
			if (UpdateTemplate(m_OsTemplate) < 0)
			{
				WriteToLog("Failed to updated OS template");

				if (openedHere)
				{
					m_ClientDb.CloseDatabase();
					if (m_ClientDb != null)
					{
						m_ClientDb.Dispose();
						m_ClientDb = null;
					}
				}

				return -1;
			}

			// Only an OS template failure aborts the run. Software templates are all tried,
			// whatever each one returns.
			foreach (Template sys in m_DetectedTemplates)
			{
				UpdateTemplate(sys);
			}

			if (openedHere)
			{
				m_ClientDb.CloseDatabase();
				if (m_ClientDb != null)
				{
					m_ClientDb.Dispose();
					m_ClientDb = null;
				}
			}

			// Update the template sync time
			Settings.TemplSyncTime = Lib.Utilities.CurrentTime();

			return 0;
		}

		// Functions
		//! Writes a log message to the log file
        /*! Adds timestamp and endl to the message */
		private void WriteToLog(string mes)
		{
			DateTime now = DateTime.Now;
			mes = String.Format("{0} {1}\n", now, mes);

			try
			{
				File.AppendAllText(m_LogFileName,mes);
			}
			catch (System.Exception)
			{
				// It's just a log file
			}
		}

        //! Updates a template
		private int UpdateTemplate(Telmetra.Data.WebApi.Template sysTemplate)
		{
			String intro = String.Format("Checking {0}",sysTemplate.Name);
			WriteToLog(intro);

			Telmetra.Data.WebApi.TemplateResp resp;
			Telmetra.Data.WebApi.Template dbTemplate = null;

			// Find if we have this template in db
			foreach(Telmetra.Data.WebApi.Template templ in m_DbTemplates)
			{
				// Matched by name; the first match wins.
				if (templ.Name == sysTemplate.Name)
				{
					dbTemplate = templ;
					break;
				}
			}

			// Download the latest version from the server
			resp = Telmetra.Data.WebApi.BwTemplate.GetTemplate(m_AuthToken, sysTemplate);
			if (resp.Status != "Ok")
			{
				intro = String.Format("Error getting template\n\t{0}\n\t{1}",resp.Error,resp.ErrorMessage);
				WriteToLog(intro);
				// InvalidParameters means the server does not know this template, which is not a
				// failure: it returns 0. Any other error returns ~0, which is -1.
				int retVal = 0;

				// This template is not registered on the server
				if (resp.Error != ErrorCodes.InvalidParameters)
				{
					retVal = ~retVal;
				}

				return retVal;
			}

			// Check the template time
			if (resp.Template._DateUpdated == DateTime.MinValue)
			{
				WriteToLog("A template with wrong update date is found");
				return -1;
			}

			// We have something here
			if (dbTemplate != null)
			{
				// _DateUpdated in the db is the local UTC time of the last sync, set below. A
				// download happens only when the server's update date is later than that time.
				if (dbTemplate._DateUpdated >= resp.Template._DateUpdated)
				{
					WriteToLog("We already have up-to-date template, not syncing");
					return 0;
				}
			}

			Telmetra.Data.WebApi.GenericResponse resp2;
			// The download goes to a .tmp file first, so tds{Id}.db exists only after a complete
			// download. The old file is deleted because File.Move fails if the target exists.
			String tempDb = String.Format("{0}\\tds{1}.db.tmp", PathUtils.TelmetraDbPath, resp.Template.Id);

			// Download the template db
			resp2 = Telmetra.Data.WebApi.BwTemplate.GetTemplateDb(m_AuthToken, resp.Template.Id, tempDb);
			if (resp2.Status != "Ok")
			{
				intro = String.Format("Error getting template db\n\t{0}\n\t{1}",resp2.Error,resp2.ErrorMessage);
				WriteToLog(intro);
				return -1;
			}

			// Move the db to proper place
			String dbPath = String.Format("{0}\\tds{1}.db", PathUtils.TelmetraDbPath, resp.Template.Id); 
			if (File.Exists(dbPath))
			{
				File.Delete(dbPath);
			}
			File.Move(tempDb, dbPath);

			// No such template in the db, just add it
			if (dbTemplate == null)
			{
                // sysTemplate itself is changed and stored. For the OS template, that object is
                // m_OsTemplate.
                dbTemplate = sysTemplate;
				dbTemplate.Id = resp.Template.Id;
				dbTemplate.Files = resp.Template.Files;
				dbTemplate.Size = resp.Template.Size;
				dbTemplate._DateUpdated = DateTime.UtcNow;
				m_ClientDb.AddTemplate(dbTemplate);
			}
			else
			{
				dbTemplate.Files = resp.Template.Files;
				dbTemplate.Size = resp.Template.Size;
				dbTemplate._DateUpdated = DateTime.UtcNow;
				m_ClientDb.UpdateTemplate(dbTemplate);
			}

			// Now merge the template db in template maintainer manner
			WriteToLog("Merging template");
			m_ClientDb.MergeTemplate(dbTemplate);

			// Cleanup the template db file
			try 
			{
				// The file is no longer needed after the merge. A failed delete is ignored.
				File.Delete(dbPath);
			}
			catch (System.Exception)
			{
				// It's just a template
			}

			WriteToLog("Template synced successfully");

			return 0;
		}
	}
}
