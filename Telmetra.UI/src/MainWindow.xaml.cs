/*
 * Runs the main window of a backup client. It switches between backup status, settings and restore
 * panels, and polls shared IPC state every 250 ms in statusTimer_Tick to refresh the license text,
 * the notification badge, engine-state button locks and restore progress. A restore goes in
 * stages: btnSelRestFiles_Click makes sure a local fs.db is newer than the last backup and
 * otherwise downloads it with DownloadFsDb. LoadGuiData then reads it on a worker thread into a
 * PathItem tree and a flat RestoreRow list, and ShowRestoreWindow opens a dialog over both. When
 * the dialog asks to run, OnRunRestore writes the chosen versions to Restore.dat and
 * StartRestoreProcess asks the service to begin. Progress then arrives through the IPC channel on
 * later timer ticks, and background threads post their control updates through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telmetra.Data;
using Telmetra.Lib;
using Utilities = Telmetra.Lib.Utilities;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Net;
using System.Windows.Media.Imaging;
using System.IO;
using System.Linq.Expressions;
using Exception = System.Exception;
using System.Management;

namespace Telmetra.UI
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Root of the restore folder tree built by LoadGuiData. Null means the tree must be
		/// rebuilt from fs.db before the restore dialog can open; btnSelRestFiles_Click and
		/// OnRefreshRestoreData both rely on this.
		/// </summary>
		PathItem RestoreRootItem;
		/// <summary>
		/// Flat list the restore dialog works on. File rows carry the PathId of their folder;
		/// folder rows carry their parent's id in PathId and their own id in ChildId, so walking
		/// ChildId to PathId rebuilds the hierarchy.
		/// </summary>
		ObservableCollection<RestoreRow> m_RestoreRows;
		/// <summary>
		/// Maps the combined "pathId:name" FileId to its row, so that repeated FileVersions records
		/// for one file add versions to a single row instead of new rows.
		/// </summary>
		Dictionary<string, RestoreRow> m_VersionData;
		/// <summary>
		/// Per-volume restore totals, keyed by the first three characters of each target path (for
		/// example "D:\"). PrepareFileList recreates it on every run.
		/// </summary>
		Dictionary<string, VolumeRestSize> VolumeSizes;
		/// <summary>
		/// Name and size of the last file seen with a nonzero size, kept so that the current-file
		/// line can show it as complete while the service reports no active file.
		/// </summary>
		string m_LastRestFileName;
		long m_LastRestFileSize;
		/// <summary>
		/// Target folder chosen in the restore dialog. Null or empty means files go back to their
		/// original paths, and m_bRestToSelFolder caches that test for RestAddFile.
		/// </summary>
		string ResSelectedPath;
		bool m_bRestToSelFolder;
		/// <summary>
		/// Totals for the list being written, reset at the start of PrepareFileList and raised once
		/// per file line by RestAddFile.
		/// </summary>
		long m_TotalFiles;
		long m_TotalSize;
		/// <summary>
		/// Starts as -1, which matches no real state, so the first state seen by CheckRestoreState
		/// always resets the restore labels.
		/// </summary>
		RestoreProcessStates m_OldRestoreState = (RestoreProcessStates)(-1);
		/// <summary>
		/// Highest path id read from fs.db. AddNodeFolders raises it to hand out new ids to tree
		/// nodes that have none, which keeps them clear of the database ids.
		/// </summary>
		long m_MaxPathID = -1;
		/// <summary>
		/// Starts at -1, so the first timer tick always sets the notification badge, even when the
		/// count is zero.
		/// </summary>
		int LastNotifsCount = -1;


		/// <summary>
		/// Engine state last acted on. statusTimer_Tick compares it with the live state before
		/// CheckEngineStateChange updates it.
		/// </summary>
		EngineStates oldEngineState;
		System.Windows.Threading.DispatcherTimer statusTimer;
		List<BitmapImage> imageList;

		Queue<double> restoreSpeedQueue;

		/// <summary>
		/// Time of the last license text refresh. It stays at DateTime.MinValue when Loaded exits
		/// early on an invalid license, so the first timer tick then refreshes the license text at
		/// once.
		/// </summary>
		DateTime lastLicenseStateTime;


		public MainWindow()
		{
			InitializeComponent();

			oldEngineState = EngineStates.Inactive;

			// add status timer
			statusTimer = new System.Windows.Threading.DispatcherTimer();
			// Every UI refresh below is driven by this 250 ms tick. It runs on the UI thread,
			// because a DispatcherTimer raises Tick through the window's dispatcher.
			statusTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);   // 250ms
			statusTimer.Tick += statusTimer_Tick;

			lbVersion.Text = Utilities.GetApplicationVersion();
			lbCopyrights.Text = string.Format("Copyrights © {0}, Telmetra",
				DateTime.Now.Year);

			// Backup status is the only panel visible at start. The other panel handlers keep this
			// rule by collapsing the rest whenever they show one.
			gridAntiVirus.Visibility = System.Windows.Visibility.Collapsed;
			gridOfflineBackup.Visibility = System.Windows.Visibility.Collapsed;
			gridSettings.Visibility = System.Windows.Visibility.Collapsed;
			gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
			gridRestore.Visibility = System.Windows.Visibility.Collapsed;
			gridBackupStatus.Visibility = System.Windows.Visibility.Visible;

			// disable offline backup for now.
			btnOfflineBackup.Visibility = System.Windows.Visibility.Collapsed;

			imageList = new List<BitmapImage>();
			// Loads the three icons in the order drive, file, folder. If any load throws, the
			// error is ignored and the list keeps only the icons loaded before it.
			try
			{
				BitmapImage tmp = new BitmapImage(new Uri("pack://application:,,,/Artwork/Restore/Drive.png"));
				imageList.Add(tmp);
				tmp = new BitmapImage(new Uri("pack://application:,,,/Artwork/Restore/File.png"));
				imageList.Add(tmp);
				tmp = new BitmapImage(new Uri("pack://application:,,,/Artwork/Restore/Folder.png"));
				imageList.Add(tmp);
			}
			catch (Exception exp)
			{

			}

			lbLicense.Text = "";

			restoreSpeedQueue = new Queue<double>();

		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Loaded is used, not the constructor, because the splash animation needs the final
			// size and position, and the other controls need the window to exist as the
			// application's main window.
			Application.Current.MainWindow = this;

			this.MouseLeftButtonDown += Window_MouseLeftButtonDown;

			// init settings ctrl
			settingsCtrl.wParent = this;

			// The timer starts before the license check, so status polling runs even when the
			// license is invalid and this handler returns early.
			statusTimer.Start();

			//animate in, call in loaded for proper visual size and pos
			splashCtrl.SlideAndFade();

			App app = (App)Application.Current;
			// With an invalid license, the main actions are disabled and the version label blinks
			// red. The return skips the license text and the online version check.
			if (!app.IpcChannel.License.Valid)
			{
				btnSettings.IsEnabled = false;
				btnUsbBackup.IsEnabled = false;
				btnOfflineBackup.IsEnabled = false;
				btnRestoreData.IsEnabled = false;
				lbVersion.Text = string.Format("Telmetra version {0}, License Expired",
					Utilities.GetApplicationVersion());
				lbVersion.Foreground = new SolidColorBrush(Color.FromRgb(200, 0, 0));

				Storyboard StoryBrd = (Storyboard)this.FindResource("BlinkVersion");
				StoryBrd.Begin();

				return;
			}

			lastLicenseStateTime = DateTime.Now;
			Data.WebApi.LicenseInfo licInfo = app.m_SyncDb.GetLicense();
			// DateTime.Parse uses the current culture and throws if the stored dates do not parse.
			// That exception would leave Loaded at this point.
			DateTime dtAct = DateTime.Parse(licInfo.ActivationDate);
			DateTime dtExp = DateTime.Parse(licInfo.ExpiryDate);
			lbLicense.Text = string.Format("License State\nActivated on {0}\nExpiry {1}\nStorage {2}/{3}",
					dtAct, dtExp, Formatter.FormatSize(Settings.LastBackupSize),
					Formatter.FormatSize(licInfo.StorageLimitMB));

			// Runs on its own thread, so a slow or failing web request never delays window
			// startup.
			CheckOnlineVersion();
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			// if settings visible, update UI
			if (gridSettings.Visibility == System.Windows.Visibility.Visible)
			{
				// The settings panel is refreshed whenever the window regains focus, so values
				// changed elsewhere show up without reopening it.
				settingsCtrl.UpdateUI();
			}
		}


		private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Lets the user drag the window by any area that does not handle the click itself.
			if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}


		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void btnMinimize_Click(object sender, RoutedEventArgs e)
		{
			WindowState = System.Windows.WindowState.Minimized;
		}

		private void btnNotices_Click(object sender, RoutedEventArgs e)
		{
			if (notificationCtrl.Visibility == System.Windows.Visibility.Collapsed)
				notificationCtrl.Visibility = System.Windows.Visibility.Visible;
			else
				notificationCtrl.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void btnSettings_Click(object sender, RoutedEventArgs e)
		{
			// Works as a toggle: a second press hides settings and returns to backup status, not
			// to the panel that was shown before.
			if (gridSettings.Visibility == System.Windows.Visibility.Visible)
			{
				gridSettings.Visibility = System.Windows.Visibility.Collapsed;
				gridBackupStatus.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				// bring up settings window, update values first
				settingsCtrl.UpdateUI();

				gridBackupStatus.Visibility = System.Windows.Visibility.Collapsed;
				gridRestore.Visibility = System.Windows.Visibility.Collapsed;
				gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
				gridSettings.Visibility = System.Windows.Visibility.Visible;
			}

		}

		private void btnOnlineBackup_Click(object sender, RoutedEventArgs e)
		{
			// show synch status screen
			gridSettings.Visibility = System.Windows.Visibility.Collapsed;
			gridRestore.Visibility = System.Windows.Visibility.Collapsed;
			gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
			gridOfflineBackup.Visibility = System.Windows.Visibility.Collapsed;
			gridBackupStatus.Visibility = System.Windows.Visibility.Visible;
		}

		private void btnOfflineBackup_Click(object sender, RoutedEventArgs e)
		{
			gridSettings.Visibility = System.Windows.Visibility.Collapsed;
			gridRestore.Visibility = System.Windows.Visibility.Collapsed;
			gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
			gridBackupStatus.Visibility = System.Windows.Visibility.Collapsed;
			gridOfflineBackup.Visibility = System.Windows.Visibility.Visible;
		}

		private void btnUsbBackup_Click(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Async void because it is an event handler. It is also re-entered directly, with null
		/// arguments, by BtnRestRetry_Click and OnRefreshRestoreData.
		/// </summary>
		private async void btnSelRestFiles_Click(object sender, RoutedEventArgs e)
		{
			// ensure Fs.db file is available
			bool downloadRestDb = true;
			string fsDbPath = null;

			// make sure restore config path exists
			if (!Directory.Exists(PathUtils.RestoreConfigPath))
				Directory.CreateDirectory(PathUtils.RestoreConfigPath);

			fsDbPath = string.Format("{0}\\fs.db", PathUtils.RestoreConfigPath);
			// A cached fs.db is reused only if it was last written after the last backup finished.
			// For example, a backup ending at 10:00 and an fs.db written at 10:05 skip the
			// download; an fs.db written at 09:55 triggers a new one.
			if (File.Exists(fsDbPath))
			{
				// if written after last backup, then ok
				DateTime lastBackupTime = Utilities.GetDateTime(Settings.LastBackupTime);
				FileInfo fsDbFile = new FileInfo(fsDbPath);
				if (lastBackupTime < fsDbFile.LastWriteTime)
					downloadRestDb = false;
			}

			// ensure file is downloaded
			if (downloadRestDb == true)
			{
				// Clearing the tree makes sure a fresh download is always followed by a rebuild
				// from the new file, rather than by a dialog over stale data.
				RestoreRootItem = null;

				lbRestStatus.Text = "Initializing Restore ...";
				lbMessage1.Text = "";
				lbMessage2.Text = "";
				gridRestore.Visibility = System.Windows.Visibility.Collapsed;
				gridSettings.Visibility = System.Windows.Visibility.Collapsed;
				gridBackupStatus.Visibility = System.Windows.Visibility.Collapsed;
				stpnlRestoreStatus.Visibility = System.Windows.Visibility.Visible;
				gridRestoreStatus.Visibility = System.Windows.Visibility.Visible;
				lbRestCurrentFile.Text = "";
				lbRestAllProg.Text = "";
				progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
				progOverAll.Visibility = System.Windows.Visibility.Collapsed;
				RestButtonsGrid.Visibility = System.Windows.Visibility.Collapsed;
				BtnRestRetry.Visibility = System.Windows.Visibility.Collapsed;

				// download the db
				int retError = await DownloadFsDb(fsDbPath);
				if (retError < 0)
				{
					MessageBox.Show("Error downloading restore configuration",
						"Telmetra", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}

			if (RestoreRootItem == null)
			{
				// Setting the list to null makes LoadGuiData create a new collection and version
				// map, so rows from an earlier load are not kept.
				m_RestoreRows = null;

				lbRestStatus.Text = "Initializing Restore UI";
				lbMessage1.Text = "Loading List of Files and Folders ...";
				lbMessage2.Text = "Please wait";
				progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
				gridRestore.Visibility = System.Windows.Visibility.Collapsed;
				gridSettings.Visibility = System.Windows.Visibility.Collapsed;
				gridBackupStatus.Visibility = System.Windows.Visibility.Collapsed;
				stpnlRestoreStatus.Visibility = System.Windows.Visibility.Visible;
				gridRestoreStatus.Visibility = System.Windows.Visibility.Visible;
				lbRestCurrentFile.Text = "";
				lbRestAllProg.Text = "";
				progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
				progOverAll.Visibility = System.Windows.Visibility.Collapsed;
				RestButtonsGrid.Visibility = System.Windows.Visibility.Collapsed;
				BtnRestRetry.Visibility = System.Windows.Visibility.Collapsed;

				// fs.db can be large, so it is parsed off the UI thread. LoadGuiData posts
				// ShowRestoreWindow back to the dispatcher when it finishes.
				new Thread(() =>
				{
					LoadGuiData();
				}).Start();
			}
			else
			{
				ShowRestoreWindow();
			}

		}


		void ShowRestoreWindow()
		{
			try
			{
				// The handlers are attached before DoInit and ShowDialog, so the dialog can raise
				// refresh, run and closing events while it is modal.
				RestoreWindow wnd = new RestoreWindow();
				wnd.Owner = this;
				wnd.RefreshRestoreData += OnRefreshRestoreData;
				wnd.RunRestore += OnRunRestore;
				wnd.WindowClosing += OnRestWindowClosing;

				wnd.DoInit(RestoreRootItem, m_RestoreRows);

				// ShowDialog blocks until the dialog closes, so OnRunRestore and
				// OnRefreshRestoreData run while this call is still on the stack.
				wnd.ShowDialog();
			}
			catch (Exception exp)
			{
				// If the dialog cannot be built or shown, the status panel offers Retry instead of
				// Cancel, and Retry repeats the whole selection flow.
				BtnRestRetry.Visibility = System.Windows.Visibility.Visible;
				BtnRestCancel.Visibility = System.Windows.Visibility.Collapsed;
				RestButtonsGrid.Visibility = System.Windows.Visibility.Visible;

				ShowError(exp.Message);
			}
		}

		void ShowError(string mes)
		{
			MessageBox.Show(mes, "Telmetra",
				MessageBoxButton.OK, MessageBoxImage.Error);
		}



		/// <summary>
		/// Runs on a worker thread. It only builds data objects and leaves all control work to
		/// ShowRestoreWindow, which it posts to the dispatcher at the end.
		/// </summary>
		void LoadGuiData()
		{
			if (m_RestoreRows == null)
			{
				m_RestoreRows = new ObservableCollection<RestoreRow>();
				m_VersionData = new Dictionary<string, RestoreRow>();
			}

			// The root uses PathId -1, so AddNodeFolders gives it a fresh id above every database
			// id.
			RestoreRootItem = new PathItem();
			RestoreRootItem.DisplayLabel = "Backup Root";
			RestoreRootItem.FullPath = "";
			RestoreRootItem.PathId = -1;
			RestoreRootItem.ImageName = new Uri("pack://application:,,,/Artwork/Common/icon16.png");


			string connStr = string.Format("data source=\"{0}\\fs.db\";Version=3;", PathUtils.RestoreConfigPath);
			SQLiteConnection dbConn = null;
			try
			{
				dbConn = new SQLiteConnection(connStr);
				dbConn.Open();
			}
			catch (Exception exp)
			{
				// If fs.db cannot be opened, the method returns without posting ShowRestoreWindow,
				// and the status panel keeps its loading text.
				return;
			}

			// load in paths
			string cmdTxt = "SELECT * FROM Paths ORDER BY Name ASC";
			SQLiteCommand cmd = new SQLiteCommand(cmdTxt, dbConn);
			SQLiteDataReader reader = null;
			try
			{
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// The first column is taken as the path id and the second as the full path
					// text, whatever their column names are.
					long id = Convert.ToInt64(reader[0]);
					string path = reader[1].ToString();
					if (id > m_MaxPathID)
						m_MaxPathID = id;

					AddPath(path, id);
				}
			}
			catch (Exception exp)
			{

			}
			finally
			{
				if (reader != null)
				{
					reader.Close(); reader.Dispose(); reader = null;
				}
				cmd.Dispose(); cmd = null;
			}

			// store path names in the root item
			AddNodeFolders(RestoreRootItem);


			// load in the file versions
			cmdTxt = "SELECT * FROM FileVersions";
			cmd = new SQLiteCommand(cmdTxt, dbConn);

			char[] sep = { ':' };
			try
			{
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// FileId holds "pathId:name". For example, "42:report.docx" gives pathId 42
					// and the name "report.docx".
					string combId = reader.GetString(reader.GetOrdinal("FileId"));
					string[] sections = combId.Split(sep);
					long pathId = Convert.ToInt64(sections[0]);
					string name = sections[1];

					FileVersion ver = null;
					RestoreRow restrow = null;
					// The first record for a FileId creates the row; each later record appends a
					// version. SelectedVersion ends up as the last version read, since the query
					// gives no order.
					if (m_VersionData.ContainsKey(combId))
						restrow = m_VersionData[combId];

					if (restrow == null)
					{

						restrow = new RestoreRow();
						restrow.FileId = combId;
						restrow.Type = EntryType.File;
						restrow.Name = name;
						restrow.PathId = pathId;

						ver = new FileVersion();
						ver.LastTime = Convert.ToInt64(reader[reader.GetOrdinal("LastTime")]);
						ver.Size = Convert.ToInt64(reader[reader.GetOrdinal("Size")]);
						// The first column is kept as the version Id. RestAddFile later uses it to
						// look up the hash, attributes and template of the chosen version.
						ver.Id = Convert.ToInt64(reader[0]);
						restrow.Versions.Add(ver);
						restrow.SelectedVersion = ver;

						m_RestoreRows.Add(restrow);

						m_VersionData[combId] = restrow;
					}
					else
					{
						ver = new FileVersion();
						ver.LastTime = Convert.ToInt64(reader[reader.GetOrdinal("LastTime")]);
						ver.Size = Convert.ToInt64(reader[reader.GetOrdinal("Size")]);
						ver.Id = Convert.ToInt64(reader[0]);
						restrow.Versions.Add(ver);
						restrow.SelectedVersion = ver;
					}
				}
			}
			catch (Exception exp)
			{
				// Any read error ends version loading early. The rows loaded so far still reach
				// the dialog.
				Console.WriteLine("Exception {0}", exp);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close(); reader.Dispose(); reader = null;
				}
				cmd.Dispose(); cmd = null;
				dbConn.Close(); dbConn.Dispose(); dbConn = null;
			}


			// BeginInvoke moves the dialog onto the UI thread, because this method runs on a
			// background thread.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				ShowRestoreWindow();
			}));

		}

		/// <summary>
		/// Splits a stored path on backslashes and walks or extends the tree one folder at a time.
		/// The id is given to the deepest node.
		/// </summary>
		void AddPath(string path, long pathId)
		{
			char[] sep = { '\\' };
			// For example, "C:\Docs\Work\" splits into "C:", "Docs", "Work" and a trailing empty
			// part. It builds the nodes "C:\", "C:\Docs\" and "C:\Docs\Work\", and the empty part
			// then gives the id to "C:\Docs\Work\".
			string[] parts = path.Split(sep);

			if (parts.Length == 0)
				return;

			PathItem currItem = RestoreRootItem;
			PathItem child = currItem;
			string newPath = "";

			for (int i = 0; i < parts.Length; i++)
			{
				if (parts[i] != "")
				{
					// newPath gathers the path with a trailing backslash, so node keys always end
					// in "\" and match each other whether or not the stored path had one.
					newPath = string.Format("{0}{1}\\", newPath, parts[i]);

					// If the current node already holds this accumulated path, the walk descends
					// into it without creating anything.
					if (child.ContainsPath(newPath))
					{
						child = child.Find(newPath);
					}
					else
					{
						// skip paths like "\\host...", drive letter missing
						if (child == currItem)
						{
							// At root level only a drive-style start is accepted. "C:\" gives ":\"
							// and passes. A UNC path like "\\host\share" first yields "host\",
							// giving "os", and the whole path is dropped.
							string colon = newPath.Length > 2 ? newPath.Substring(1, 2) : "";
							if (colon != ":\\")
								return;
						}

						// A part with no trailing backslash after it is the last segment and gets
						// the id here. Intermediate folders get -1 until a path of their own, or
						// AddNodeFolders, supplies one.
						if (i == parts.Length - 1)
							child = child.Add(newPath, parts[i], pathId);
						else
							child = child.Add(newPath, parts[i], -1);

						// Only the first part of the split is drawn as a drive. Deeper levels use
						// the folder icon.
						if (i == 0)
							child.ImageName = new Uri("pack://application:,,,/Artwork/Restore/Drive.png");
						else
							child.ImageName = new Uri("pack://application:,,,/Artwork/Restore/Folder.png");
					}
				}
				else
				{
					// assign the pathid to this node, never to the root
					if (child != currItem)
						child.PathId = pathId;
				}
			}

		}

		/// <summary>
		/// Walks the tree depth first. Each node without an id gets the next number above
		/// m_MaxPathID, and each child gets a folder row linking the parent's id (PathId) to the
		/// child's id (ChildId).
		/// </summary>
		void AddNodeFolders(PathItem node)
		{
			long nodeid;
			if (node.PathId < 0)
			{
				// For example, with database ids up to 57, the root becomes 58 and the first
				// folder without an id becomes 59.
				nodeid = ++m_MaxPathID;
				node.PathId = nodeid;
			}
			else
				nodeid = node.PathId;

			foreach (PathItem item in node.Children)
			{
				RestoreRow folderRow = new RestoreRow();
				folderRow.PathId = nodeid;

				if (item.PathId < 0)
				{
					// assign one
					item.PathId = ++m_MaxPathID;
				}
				folderRow.ChildId = item.PathId;
				folderRow.Type = EntryType.Folder;
				folderRow.Name = item.DisplayLabel;

				m_RestoreRows.Add(folderRow);
				// The recursion runs after the row is added, so a parent's folder row always comes
				// before the rows of its subfolders in m_RestoreRows.
				AddNodeFolders(item);
			}
		}

		private void BtnRestRetry_Click(object sender, RoutedEventArgs e)
		{
			// Retrying re-runs the full flow, including the fs.db age check and a possible
			// download.
			btnSelRestFiles_Click(null, null);
		}

		private void BtnRestCancel_Click(object sender, RoutedEventArgs e)
		{

		}


		void OnRefreshRestoreData(string param)
		{
			// Clearing the root forces the tree and rows to be rebuilt from fs.db. The file is
			// downloaded again only if it is older than the last backup.
			RestoreRootItem = null;

			btnSelRestFiles_Click(null, null);
		}


		void OnRestWindowClosing(string param)
		{
			// Returns to the restore selection panel and hides the progress panel, whether the
			// dialog closed or a restore failed to start.
			gridRestore.Visibility = System.Windows.Visibility.Visible;
			gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
		}



		/// <summary>
		/// Returns 0 on success and -1 on any failure. A token is fetched from the local service
		/// over IPC, and any error there, including a failed connect, counts as no token.
		/// </summary>
		async Task<int> DownloadFsDb(string fsDbName)
		{
			lbMessage1.Text = "Fetching restore configuration";

			// get a token from service
			string token = null;
			try
			{
				using (Data.IPC.Client client = new Data.IPC.Client())
				{
					client.Connect();
					token = client.Control.GetAuthToken();
				}
			}
			catch (Exception exp) { }

			if (string.IsNullOrEmpty(token))
				return (-1);

			// request restore files from server
			try
			{
				Data.WebApi.RwRestore rwClient = new Data.WebApi.RwRestore(token, true);
				rwClient.OnDownloadProgress += rwClient_OnDownloadProgress;
				// The download goes to a ".tmp" file first. An existing fs.db is replaced only
				// after DownloadFsDb completes, so a failed transfer leaves the old copy in place.
				string tmpName = fsDbName + ".tmp";

				await rwClient.DownloadFsDb(tmpName);

				// make sure downloaded successfully
				if (File.Exists(fsDbName))
					File.Delete(fsDbName);
				File.Move(tmpName, fsDbName);
				return (0);
			}
			catch (Exception exp)
			{
				// On failure the full exception text is shown here, and the caller then shows its
				// own generic error as well.
				MessageBox.Show(string.Format("{0}", exp), "Download Test");
				return (-1);
			}
		}

		/// <summary>
		/// May be raised off the UI thread, so the update is posted to the dispatcher. A null
		/// totalSize means the total is unknown, so only the bytes done are shown.
		/// </summary>
		void rwClient_OnDownloadProgress(long? totalSize, long sizeDone,
									int percentProg)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (totalSize.HasValue)
					lbRestCurrentFile.Text = string.Format("Downloaded {0}/{1}",
						Formatter.FormatSize(sizeDone), Formatter.FormatSize(totalSize.Value));
				else
					lbRestCurrentFile.Text = string.Format("Downloaded {0}",
						Formatter.FormatSize(sizeDone));

				progOverAll.Visibility = System.Windows.Visibility.Collapsed;
				progCurrFile.Visibility = System.Windows.Visibility.Visible;
				progCurrFile.Progress = percentProg;
			}));
		}



		/// <summary>
		///  Handle restore
		/// </summary>
		/// <param name="selectedRestorePath"></param>
		void OnRunRestore(string selectedRestorePath)
		{
			// Runs on the UI thread, called by the restore dialog. The work below moves to a
			// thread so the dialog is not blocked while the list is written.
			lbRestStatus.Text = "Preparing to start restore ...";

			new Thread(() =>
			{
				// A list that could not be written in full has been reported; nothing is started.
				if (!PrepareFileList(selectedRestorePath))
					return;

				// if nothing was found, then cancel
				if (m_TotalFiles == 0)
				{
					// Message2 is "" here, which clears the target text. A null Message2 would
					// leave the label as it was.
					OnRestoreStateMessage(
						new RestoreStateEventArgs("Nothing found to restore", "", -1));

					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						ShowError("Nothing found to restore.");
						OnRestWindowClosing("");
					}));
					return;
				}

				// Passing null as Message2 keeps the "Files will be restored to ..." line set by
				// PrepareFileList.
				OnRestoreStateMessage(
					new RestoreStateEventArgs("Starting restore process, please wait ...", null, -1));

				// This only asks the service to start. Later progress comes from engine state on
				// the timer, once CheckEngineStateChange sees Restoring and shows the progress
				// panel.
				StartRestoreProcess();
			}).Start();
		}

		/// <summary>
		/// Runs on the worker thread started by OnRunRestore. A return code of zero means started;
		/// each nonzero code becomes an exception carrying the message for that code.
		/// </summary>
		void StartRestoreProcess()
		{
			try
			{
				using (Data.IPC.Client client = new Data.IPC.Client())
				{
					client.Connect();
					int retError = client.Control.StartRestore();
					switch (retError)
					{
						case -11001:
							throw new Exception("Could not start restore, License Error\nPlease try again after few seconds");

						case -11002:
							throw new Exception("Could not start restore\nError: License is not valid\nPlease renew your Telmetra license.");

						default:
							// Any nonzero code other than the two license codes gets the same
							// generic message.
							if (retError != 0)
								throw new Exception("Possibly Telmetra service is not running");
							break;
					}
				}
			}
			catch (Exception exp)
			{
				// The exception is formatted here on the worker thread, and only the message box
				// and panel switch are posted to the UI thread.
				string mes = string.Format("Error starting restore process\n{0}", exp);
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					ShowError(mes);
					OnRestWindowClosing("");
				}));

			}
		}

		/// <summary>
		/// Writes one line per chosen file version to Restore.dat, which is overwritten on each
		/// call. The totals and per-volume sizes are rebuilt from zero as it goes.
		/// </summary>
		bool PrepareFileList(string targetPath)
		{
			string msg;
			if (string.IsNullOrEmpty(targetPath))
				OnRestoreStateMessage(
					new RestoreStateEventArgs("Preparing list of files to restore",
					"Files  will be restored to their original location", -1));
			else
			{
				msg = string.Format("Files will be restored to {0}", targetPath);
				OnRestoreStateMessage(
					new RestoreStateEventArgs("Preparing list of files to restore",
					msg, -1));
			}


			string restFileName = string.Format("{0}\\Restore.dat", PathUtils.TelmetraDataPath);
			
			// get selected items
			List<RestoreRow> selectedItems = (from x in m_RestoreRows.AsParallel() where x.Selected == true select x).ToList();

			TextWriter tw = null;

			m_TotalSize = 0;
			m_TotalFiles = 0;
			VolumeSizes = new Dictionary<string, VolumeRestSize>();

			// for each element determine what to do
			ResSelectedPath = targetPath;
			// Decides, once for the whole list, whether RestAddFile rewrites target paths under
			// the chosen folder.
			m_bRestToSelFolder = !string.IsNullOrEmpty(ResSelectedPath);

			string connStr = string.Format("data source=\"{0}\\fs.db\";Version=3;", PathUtils.RestoreConfigPath);
			SQLiteConnection dbConn = null;
			try
			{
				dbConn = new SQLiteConnection(connStr);
				dbConn.Open();
			}
			catch (Exception exp)
			{
				// If fs.db cannot be opened, true is returned with no lines written and both
				// totals at zero. The caller then reports "Nothing found to restore".
				return true;
			}

			try
			{
				tw = new StreamWriter(restFileName, false);

				// File rows are written directly. Folder rows are expanded through their ChildId
				// into every file below them.
				foreach (RestoreRow selItem in selectedItems)
				{
					if (selItem.Type == EntryType.File)
					{
						RestAddFile(selItem, dbConn, tw);
					}
					else
					{
						// get all children, files and folders from m_RestoreRows.
						RestAddChildren(selItem.ChildId, dbConn, tw);
					}
				}

			}
			catch (Exception exp)
			{
				string mes = string.Format("Error starting restore process\n{0}", exp);
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					ShowError(mes);
					OnRestWindowClosing("");
				}));
				// False tells OnRunRestore that the error was already shown and the panel
				// switched, so it must not start the restore.
				return false;
			}
			finally
			{
				if (tw != null)
					tw.Close();

				dbConn.Close(); dbConn.Dispose(); dbConn = null;
			}

			return true;
		}

		/// <summary>
		/// Writes nothing when the row has no chosen version or its hash cannot be read. Such files
		/// are not counted in the totals.
		/// </summary>
		void RestAddFile(RestoreRow ent, SQLiteConnection dbConn, TextWriter tw)
		{
			if (ent.SelectedVersion == null)
				return;

			long templateId = -1;
			string fileHash = null;
			long createTime = -1;
			uint attribs = 0;

			try
			{
				// hex() turns the stored hash into text and lower() fixes its case, so the hash is
				// written in lower-case hex.
				string cmdTxt = "SELECT lower(hex(FileHash)) AS Hash, Attributes, CreateTime, " +
								"FromTemplate, TemplateId FROM FileVersions WHERE Id = @fileId";

				using (SQLiteCommand cmd = new SQLiteCommand(cmdTxt, dbConn))
				{
					cmd.Parameters.AddWithValue("@fileId", ent.SelectedVersion.Id);
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							fileHash = reader["Hash"].ToString();
							// The template id is read only when FromTemplate is positive.
							// Otherwise -1 is written to the list.
							if (Convert.ToInt32(reader["FromTemplate"]) > 0)
							{
								// this file was from a template, so need the template id
								templateId = Convert.ToInt32(reader["TemplateId"]);
							}
							attribs = Convert.ToUInt32(reader["Attributes"]);
							createTime = Convert.ToInt64(reader["CreateTime"]);
						}
					}
				}

			}
			catch (Exception exp)
			{
				fileHash = null;
			}

			if (string.IsNullOrEmpty(fileHash))
				return;


			// The folder path comes from the Paths table. A missing row gives null, which throws
			// at the Substring calls below and ends the list build through PrepareFileList's
			// catch.
			string fullPath = GetPath(dbConn, ent.PathId);
			// The first two characters (the drive and colon) are cut off and the rest is placed
			// under the target folder. For example, "C:\Docs\" with target "D:\Out" becomes
			// "D:\Out\Docs\".
			if (m_bRestToSelFolder)
				fullPath = string.Format("{0}{1}", ResSelectedPath, fullPath.Substring(2));

			// write out the current file
			tw.WriteLine("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
					fileHash, ent.SelectedVersion.Size, createTime,
					ent.SelectedVersion.LastTime, attribs, templateId,
					fullPath, ent.Name);

			++m_TotalFiles;

			m_TotalSize += ent.SelectedVersion.Size;

			// save totals per physical volume
			VolumeRestSize vol = null;
			// The volume key is the first three characters of the final target path, such as "C:\"
			// or, with a target folder, "D:\".
			string volume = fullPath.Substring(0, 3);
			if (VolumeSizes.ContainsKey(volume))
				vol = VolumeSizes[volume];
			else
			{
				vol = new VolumeRestSize();
				vol.RestoreSize = 0;
				vol.NumFiles = 0;
				vol.Volume = volume;
				VolumeSizes[volume] = vol;
			}
			++vol.NumFiles;
			vol.RestoreSize += ent.SelectedVersion.Size;

		}

		/// <summary>
		/// Expands a folder by collecting the rows whose PathId equals its id. Files are written
		/// and subfolders are expanded in turn, until the recursion reaches folders with no
		/// children.
		/// </summary>
		public void RestAddChildren(long childId, SQLiteConnection dbConn, TextWriter tw)
		{
			// get all children, files and folders from m_RestoreRows.
			List<RestoreRow> childItems = (from x in m_RestoreRows.AsParallel() where x.PathId == childId select x).ToList();

			foreach (RestoreRow item in childItems)
			{
				if (item.Type == EntryType.File)
				{
					RestAddFile(item, dbConn, tw);
				}
				else
				{
					RestAddChildren(item.ChildId, dbConn, tw);
				}
			}
		}


		/// <summary>
		/// Returns the lower-case hex hash of one version, or null when there is no row or the
		/// query fails.
		/// </summary>
		string GetFileHash(SQLiteConnection dbConn, long fileId)
		{
			string cmdTxt = "SELECT lower(hex(FileHash)) Hash FROM FileVersions WHERE Id = @fileId";
			try
			{

				using (SQLiteCommand cmd = new SQLiteCommand(cmdTxt, dbConn))
				{
					cmd.Parameters.AddWithValue("@fileId", fileId);
					string hash = (string)(cmd.ExecuteScalar());
					return (hash);
				}

			}
			catch (Exception exp) { }

			return (null);
		}

		/// <summary>
		/// Returns the stored full path for an id, or null when there is no such row or the query
		/// fails.
		/// </summary>
		string GetPath(SQLiteConnection dbConn, long pathId)
		{
			string cmdTxt = "SELECT Name FROM Paths WHERE Id = @pathId";
			try
			{

				using (SQLiteCommand cmd = new SQLiteCommand(cmdTxt, dbConn))
				{
					cmd.Parameters.AddWithValue("@pathId", pathId);
					string path = (string)(cmd.ExecuteScalar());
					return (path);
				}

			}
			catch (Exception exp) { }

			return (null);
		}

		/// <summary>
		/// Can be called from any thread, since it posts to the dispatcher. Null messages leave
		/// labels unchanged, empty strings clear them, and a negative Progress hides the
		/// current-item bar.
		/// </summary>
		public void OnRestoreStateMessage(RestoreStateEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (e.Message1 != null)
					lbMessage1.Text = e.Message1;

				if (e.Message2 != null)
					lbMessage2.Text = e.Message2;

				if (e.Progress < 0)
				{
					lbRestCurrentFile.Text = "";
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
				}
				else
				{
					lbRestCurrentFile.Text = string.Format("Completed {0} of {1}",
						Formatter.FormatSize(e.SizeDone), Formatter.FormatSize(e.TotalSize));
					lbRestAllProg.Text = "";

					progOverAll.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Visibility = System.Windows.Visibility.Visible;
					progCurrFile.Progress = e.Progress;
				}
			}));
		}

		/// <summary>
		/// Overall progress weighs file count at 30% and bytes at 70%. For example, 5 of 10 files
		/// (50%) and 200 of 1000 bytes (20%) give 15 + 14 = 29%.
		/// </summary>
		private void UpdateOverallProgress(IpcChannel shm)
		{
			lbRestAllProg.Text = string.Format("Restored {0:N0}/{1:N0} files {2}/{3}",
				shm.Restore.FilesRestored, shm.Restore.TotalFiles,
				Formatter.FormatSize(shm.Restore.SizeRestored),
				Formatter.FormatSize(shm.Restore.TotalSize));

			// Zero totals would divide by zero below, so the bar is held at 0 with a generic
			// status until the service reports totals.
			if (shm.Restore.TotalSize == 0 || shm.Restore.TotalFiles == 0)
			{
				lbRestStatus.Text = "Restoring Selected Files";
				progOverAll.Progress = 0;
				return;
			}

			double filesProg = 100.0 * shm.Restore.FilesRestored / shm.Restore.TotalFiles;
			double sizeProg = 100.0 * shm.Restore.SizeRestored / shm.Restore.TotalSize;
			double dispProg = 0.3 * filesProg + 0.7 * sizeProg;
			progOverAll.Progress = dispProg;
			lbRestStatus.Text = string.Format("Restoring Selected Files - {0:N0}% completed", dispProg);
		}


		private void UpdateCurrFileProgress(IpcChannel shm)
		{
			// An active size of zero means no file is in transfer. The last file seen is shown as
			// complete, or the line is blank if there was none yet.
			if (shm.Restore.ActiveFileSize == 0)
			{
				if (m_LastRestFileSize > 0)
				{
					lbRestCurrentFile.Text = string.Format("Downloading '{0}' {1}/{2}",
						m_LastRestFileName, Formatter.FormatSize(m_LastRestFileSize), Formatter.FormatSize(m_LastRestFileSize));
					progCurrFile.Progress = 100;
				}
				else
				{
					lbRestCurrentFile.Text = "";
					progCurrFile.Progress = 0;
				}
			}
			else
			{
				// The name and size are cached so that the next idle tick can still show this file
				// as finished.
				m_LastRestFileSize = shm.Restore.ActiveFileSize;
				m_LastRestFileName = shm.Restore.CurrFileName;

				lbRestCurrentFile.Text = string.Format("Downloading '{0}' {1}/{2}",
					m_LastRestFileName, Formatter.FormatSize(shm.Restore.ActiveFileDone), Formatter.FormatSize(m_LastRestFileSize));
				double currProg = 100.0 * shm.Restore.ActiveFileDone / m_LastRestFileSize;
				progCurrFile.Progress = currProg;
			}
		}

		private void UpdateRestoreStatus()
		{
			App app = (App)Application.Current;
			IpcChannel shm = app.IpcChannel;

			// Labels are reset on state changes first, so the progress text written below for the
			// same tick is not wiped out.
			CheckRestoreState(shm.Engine.RestoreProcessState);

			switch (shm.Engine.RestoreProcessState)
			{
				default:
					break;
				case RestoreProcessStates.Getting_List_Of_Files_To_Restore:
				case RestoreProcessStates.Sending_File_List_To_Telmetra:
					UpdateOverallProgress(shm);
					break;
				case RestoreProcessStates.Requesting_Restore_Details:
				case RestoreProcessStates.Restoring_List_Of_Files:
					UpdateOverallProgress(shm);
					UpdateCurrFileProgress(shm);
					break;

				case RestoreProcessStates.Restore_Completed:
					UpdateOverallProgress(shm);
					lbRestCurrentFile.Text = "";
					progCurrFile.Progress = 0;
					if (shm.Restore.FaultyFiles > 0)
					{
						lbMessage2.Text = string.Format("Restore Completed - Restored {0:N0}/{1:N0} files {2}/{3}, Could not restore {4} ({5}) files",
							shm.Restore.FilesRestored, shm.Restore.TotalFiles,
							Formatter.FormatSize(shm.Restore.SizeRestored),
							Formatter.FormatSize(shm.Restore.TotalSize),
							shm.Restore.FaultyFiles, Formatter.FormatSize(shm.Restore.FaultySize));
					}
					else
					{
						lbMessage2.Text = string.Format("Restore Completed - Restored {0:N0} files ({1})",
							shm.Restore.FilesRestored, Formatter.FormatSize(shm.Restore.SizeRestored));
					}
					break;
			}
		}

		/// <summary>
		/// Runs once per state change. Each state resets the status labels and shows or hides the
		/// two progress bars; states not listed leave everything as it is.
		/// </summary>
		private void CheckRestoreState(RestoreProcessStates state)
		{
			if (state == m_OldRestoreState)
				return;

			m_OldRestoreState = state;

			switch (m_OldRestoreState)
			{
				case RestoreProcessStates.Idle:
					lbRestStatus.Text = "";
					lbMessage1.Text = "";
					lbMessage2.Text = "";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Progress = 0;
					break;

				case RestoreProcessStates.Trying_Restore_Start:
					lbRestStatus.Text = "Initializing Restore ...";
					lbMessage1.Text = "";
					lbMessage2.Text = "";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Progress = 0;
					break;

				case RestoreProcessStates.Getting_List_Of_Files_To_Restore:
					lbRestStatus.Text = "Initializing Restore ...";
					lbMessage1.Text = "Authenticating and Requesting Restore Session Start ...";
					lbMessage2.Text = "This process may take a while, please wait";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Visible;
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Progress = 0;
					progOverAll.Progress = 0;
					break;

				case RestoreProcessStates.Sending_File_List_To_Telmetra:
					lbRestStatus.Text = "Initializing Restore ...";
					lbMessage1.Text = "Sending list of selected files to restore ...";
					lbMessage2.Text = "This process may take a while, please wait";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Visible;
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
					progOverAll.Progress = 0;
					progCurrFile.Progress = 0;
					// show overall progress
					break;

				case RestoreProcessStates.Restoring_List_Of_Files:
				case RestoreProcessStates.Requesting_Restore_Details:
					lbRestStatus.Text = "Restoring Selected Files";
					lbMessage1.Text = "";
					lbMessage2.Text = "";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Visible;
					progCurrFile.Visibility = System.Windows.Visibility.Visible;
					progCurrFile.Progress = 0;
					progOverAll.Progress = 0;

					break;




				case RestoreProcessStates.Restore_Nothing_To_Restore:
					lbRestStatus.Text = "Restore completed";
					lbMessage1.Text = "Got nothing to restore";
					lbMessage2.Text = "";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
					break;


				case RestoreProcessStates.Error_Cannot_Send_Selections:
					lbRestStatus.Text = "Error running restore";
					lbMessage1.Text = "";
					lbMessage2.Text = "";
					lbRestCurrentFile.Text = "";
					lbRestAllProg.Text = "";
					progOverAll.Visibility = System.Windows.Visibility.Collapsed;
					progCurrFile.Visibility = System.Windows.Visibility.Collapsed;
					// wait for user to press restart or done
					break;

			}
		}


		void statusTimer_Tick(object sender, EventArgs e)
		{
			App app = (App)Application.Current;
			IpcChannel shm = app.IpcChannel;

			// The license text is refreshed about once a minute, not on every 250 ms tick.
			if (System.DateTime.Now - lastLicenseStateTime > TimeSpan.FromSeconds(59))
			{
				Data.WebApi.LicenseInfo licInfo = app.m_SyncDb.GetLicense();
				DateTime dtAct = DateTime.Parse(licInfo.ActivationDate);
				DateTime dtExp = DateTime.Parse(licInfo.ExpiryDate);
				lbLicense.Text = string.Format("License State\nActivated on {0}\nExpiry {1}\nStorage {2}/{3}",
						dtAct, dtExp, Formatter.FormatSize(Settings.LastBackupSize),
						Formatter.FormatSize(licInfo.StorageLimitMB));

				lastLicenseStateTime = DateTime.Now;
			}

			// The flag is true only on ticks where the engine state differs from the one last
			// handled. It must be read before CheckEngineStateChange updates oldEngineState.
			notificationCtrl.LoadNotifications(
				oldEngineState != shm.Engine.EngineState);

			// The badge is updated only when the count changes, and hidden when the count is zero.
			if (LastNotifsCount != notificationCtrl.notifications.Count)
			{
				// show notif
				LastNotifsCount = notificationCtrl.notifications.Count;
				if (LastNotifsCount == 0)
				{
					lbNotice.Text = "";
					gridNotifs.Visibility = System.Windows.Visibility.Collapsed;
				}
				else
				{
					lbNotice.Text = LastNotifsCount.ToString();
					gridNotifs.Visibility = System.Windows.Visibility.Visible;
				}
			}


			// Without a present, valid license, the user is sent back to backup status and
			// settings are locked. The return skips engine-state tracking and restore progress.
			if (!shm.License.Present || !shm.License.Valid)
			{
				btnSettings.IsEnabled = false;
				// if currentview is an option, switch to sync page
				if (gridBackupStatus.Visibility != Visibility.Visible)
				{
					gridAntiVirus.Visibility = Visibility.Collapsed;
					gridOfflineBackup.Visibility = Visibility.Collapsed;
					gridSettings.Visibility = Visibility.Collapsed;

					gridRestoreStatus.Visibility = Visibility.Collapsed;
					gridRestore.Visibility = Visibility.Collapsed;
					gridBackupStatus.Visibility = Visibility.Visible;

				}
				onlineBackup.UIUpdate_Tick();
				return;
			}

			CheckEngineStateChange();


			// Backup status and restore progress are updated on separate paths. Restore progress
			// is polled only while backup status is hidden and the engine reports Restoring.
			if (gridBackupStatus.Visibility == System.Windows.Visibility.Visible)
			{
				onlineBackup.UIUpdate_Tick();
			}
			else
			{
				if (shm.Engine.EngineState == EngineStates.Restoring)
				{
					UpdateRestoreStatus();
				}
			}
		}

		private void CheckEngineStateChange()
		{
			App app = (App)Application.Current;
			IpcChannel shm = app.IpcChannel;

			// track engine state changes - order matters!!
			if (oldEngineState != shm.Engine.EngineState)
			{
				// The stored state is updated before the switch, so each change disables or
				// enables buttons only once, not on every tick.
				oldEngineState = shm.Engine.EngineState;

				switch (oldEngineState)
				{
					// Inactive is the only state that enables the buttons again. Other states not
					// listed keep whatever was last set.
					case EngineStates.Inactive:
						btnClose.IsEnabled = true;
						btnSettings.IsEnabled = true;
						btnOnlineBackup.IsEnabled = true;
						btnRestoreData.IsEnabled = true;
						btnAntiVirus.IsEnabled = true;
						break;

					case EngineStates.ZipCheck:
					case EngineStates.Scanning:
					case EngineStates.Backup_Running:
						gridAntiVirus.Visibility = Visibility.Collapsed;
						gridRestore.Visibility = Visibility.Collapsed;
						gridSettings.Visibility = Visibility.Collapsed;
						gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
						gridBackupStatus.Visibility = Visibility.Visible;

						btnRestoreData.IsEnabled = false;
						btnOnlineBackup.IsEnabled = false;
						btnAntiVirus.IsEnabled = false;
						break;

					// Switching to the restore progress panel here is what makes later ticks call
					// UpdateRestoreStatus. Settings are locked as well until the engine returns to
					// Inactive.
					case EngineStates.Restoring:
						gridAntiVirus.Visibility = Visibility.Collapsed;
						gridBackupStatus.Visibility = Visibility.Collapsed;
						gridRestore.Visibility = Visibility.Collapsed;
						gridSettings.Visibility = Visibility.Collapsed;
						gridRestoreStatus.Visibility = System.Windows.Visibility.Visible;
						btnRestoreData.IsEnabled = false;
						btnOnlineBackup.IsEnabled = false;
						btnAntiVirus.IsEnabled = false;
						btnSettings.IsEnabled = false;
						break;
				}
			}
		}

		private void btnRestoreData_Click(object sender, RoutedEventArgs e)
		{
			//  switch to restoring display
			gridSettings.Visibility = Visibility.Collapsed;
			gridBackupStatus.Visibility = Visibility.Collapsed;
			gridRestoreStatus.Visibility = System.Windows.Visibility.Collapsed;
			gridOfflineBackup.Visibility = Visibility.Collapsed;
			gridRestore.Visibility = Visibility.Visible;
		}

		private void btnAntiVirus_Click(object sender, RoutedEventArgs e)
		{
			gridSettings.Visibility = Visibility.Collapsed;
			// Shows backup status and hides settings and offline backup. The other panels keep
			// their current visibility.
			gridBackupStatus.Visibility = Visibility.Visible;
			gridOfflineBackup.Visibility = Visibility.Collapsed;
		}


		private void btnAbout_Click(object sender, RoutedEventArgs e)
		{

		}


		/// <summary>
		/// Runs on its own thread. If the online version is higher than this build, the version
		/// label turns red and blinks; any failure, including a bad version string, is ignored.
		/// </summary>
		private void CheckOnlineVersion()
		{
			new Thread(() =>
			{
				try
				{
					Version myAppVersion = new Version(Utilities.GetApplicationVersion());
					Version onAppVersion = null;

					string path = "http://www.vendor.example/client";
					WebClient webClient = new WebClient();
					string onlineVer = webClient.DownloadString(string.Format("{0}/version.txt", path));

					// Trim removes surrounding whitespace and line breaks from the downloaded text
					// before Version parses it.
					onAppVersion = new Version(onlineVer.Trim());

					int cmp = myAppVersion.CompareTo(onAppVersion);
					if (cmp < 0)
					{
						// The label and storyboard belong to the UI thread, so the change is
						// posted through the dispatcher.
						this.Dispatcher.BeginInvoke(
							DispatcherPriority.Normal,
							(Action)(() =>
						{
							lbVersion.Text = string.Format("New version {0} is available online, current version {1}",
													onAppVersion, myAppVersion);
							lbVersion.Foreground = new SolidColorBrush(Color.FromRgb(200, 0, 0));

							Storyboard StoryBrd = (Storyboard)this.FindResource("BlinkVersion");
							StoryBrd.Begin();
						}));
					}
				}
				catch (Exception exp)
				{
					string mes = exp.Message;
				}
			}).Start();
		}

	}

}
