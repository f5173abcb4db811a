/*
 * Shows the progress of an online backup and offers Play, Pause and Stop buttons, all driven by
 * the shared IpcChannel snapshot that UIUpdate_Tick reads on each call. Each tick checks the
 * license, refreshes the ABL and upload lines, then calls CheckStateTransition, which redraws the
 * status text and buttons only when the engine or process state differs from the last one seen.
 * After that, running states get their file counts, ETA, progress bars or snapshot figures. Button
 * clicks ensure the service runs, hide the buttons and send start, resume, pause or abort through
 * a short-lived IPC client, leaving the redraw to the next state change. Speed and ETA smoothing
 * rely on sample queues and timestamps that InitBackupProgress resets.
 */
namespace Telmetra.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    // This Control is used for performing online backup for the user
    public partial class OnlineBackup : UserControl
    {
        #region Private Member Variables

        
        /// <summary>
        /// Tracks whether the details panel is open; btnDetails_Click flips it and picks the
        /// storyboard to run from its current value.
        /// </summary>
        private bool bDetailsOpen;
        /// <summary>
        /// Engine state seen at the last CheckStateTransition; comparing against it is how the
        /// control detects a change.
        /// </summary>
        private Lib.EngineStates OldEngineState;
        /// <summary>
        /// Process state recorded when an abort is requested; UIUpdate_Tick compares it with the
        /// live state while WaitStateChange is set.
        /// </summary>
        private Lib.BackupProcessStates ProcessWaitState;
        /// <summary>
        /// Process state seen at the last CheckStateTransition; UpdateRunningStats and
        /// UIUpdate_Tick also use it to decide which figures to refresh.
        /// </summary>
        private Lib.BackupProcessStates OldProcessState;
        /// <summary>
        /// Value of TotalBytesSent at the last upload speed sample, so the next sample can measure
        /// the bytes sent in between.
        /// </summary>
        private double doLastTotalSizeDone;
        /// <summary>
        /// Value of ActiveFileDone at the last per-file speed sample.
        /// </summary>
        private double doLastFileSizeDone;
        /// <summary>
        /// Time of the last upload speed sample; DateTime.MinValue means no sample yet and triggers
        /// seeding in UpdateUploadProgress.
        /// </summary>
        private DateTime dtLastSpeedTime;
        /// <summary>
        /// Time of the last per-file speed sample; DateTime.MinValue triggers seeding in
        /// UpdateRunningStats.
        /// </summary>
        private DateTime dtLastFileSpeedTime;
        /// <summary>
        /// Time of the last staging folder scan; starting at DateTime.MinValue makes the first
        /// UpdateUploadProgress call scan at once.
        /// </summary>
        private DateTime dtLastQueueSizeTime;
        /// <summary>
        /// Recent upload speed samples in bytes per second, kept to at most 11 entries and averaged
        /// for display.
        /// </summary>
        private Queue<double> averageSpeed;
        /// <summary>
        /// Recent per-file speed samples, kept to at most 11 entries like the upload samples.
        /// </summary>
        private Queue<double> averageFileSpeed;
        /// <summary>
        /// Blended ETA estimates in seconds, one per UpdateRunningStats call in a write state, kept
        /// to at most 300 entries.
        /// </summary>
        private Queue<double> averageEtaSecs;
        /// <summary>
        /// Set by AbortBackup so that UIUpdate_Tick skips the state redraw until the process state
        /// moves away from ProcessWaitState.
        /// </summary>
        private bool WaitStateChange;
        /// <summary>
        /// Number of further UpdateUploadProgress calls for which the last upload status message
        /// stays on screen.
        /// </summary>
        private int m_StatusCntr;
        /// <summary>
        /// Total bytes of the files waiting in the staging folder, as found by the last
        /// UpdateUploadQueueSize scan.
        /// </summary>
        private long UploadQueueSize;
        /// <summary>
        /// Folder scanned for queued upload files, set from the default stage path in
        /// InitBackupProgress.
        /// </summary>
        private string QueueLocation;
        
        #endregion private member variables


        #region Constructor
        /// <summary>
        /// InitializeComponent must run first because every later step touches named controls from
        /// the XAML.
        /// </summary>
        public OnlineBackup()
        {
            InitializeComponent();
            
            // Members
            bDetailsOpen = false; 
            // The details grid starts at height 20 with bDetailsOpen false, so the first Details
            // click takes the open branch.
            grid_detailed.Height = 20;

            // Setup Backup user interface
            InitBackupProgress();
        }

        #endregion constructor

        #region Member Functions
        /// <summary>
        /// Resets buttons, labels, speed samples and remembered states to their starting values so
        /// the next CheckStateTransition redraws from scratch.
        /// </summary>
        public void InitBackupProgress()
        {
            // Members
            OldEngineState = Lib.EngineStates.DISABLED;
            // With the process state remembered as DISABLED, a first tick reporting engine NONE
            // and process NONE still counts as a change and draws "Backup not running".
            OldProcessState = Lib.BackupProcessStates.DISABLED;

            // Set Controls
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Collapsed;
            btnPlay.Visibility = Visibility.Visible;

            // Clears any pending abort wait so the next tick runs the full state check.
            WaitStateChange = false;
            // TextBlocks
            lbStatus.Text = "";
            lbFilesCompleted.Text = "";
            lbCurrFile.Text = "";
            lbCurrFileSize.Text = "";
            lbUploadStatus.Text = "";
            lbNewFiles.Text = "";
            lbFilesToUpload.Text = "";
            lbTotalFiles.Text = "";
            lbStartTime.Text = "";
            lbElapsedTime.Text = "";

            // Fresh queues drop all earlier speed and ETA samples, so averages restart from the
            // next backup.
            averageSpeed = new Queue<double>();
            averageFileSpeed = new Queue<double>();
            averageEtaSecs = new Queue<double>();
            doLastTotalSizeDone = 0;
            doLastFileSizeDone = 0;
            // MinValue marks each timer as unset; the update methods test for it to seed their
            // first sample.
            dtLastSpeedTime = DateTime.MinValue;
            dtLastFileSpeedTime = DateTime.MinValue;
            dtLastQueueSizeTime = DateTime.MinValue;
            
            // Reset states
            OldEngineState = Lib.EngineStates.NONE;
            // ProcessWaitState only matters while WaitStateChange is true, which was cleared
            // above.
            ProcessWaitState = Lib.BackupProcessStates.NONE;

            // Upload queue size is measured in this folder by UpdateUploadQueueSize.
            QueueLocation = Telmetra.Data.PathUtils.DefaultStagePath;

            // When LicExpiry is earlier than the current time, Play is disabled here, so the user
            // can't start a backup from this control.
            if (Telmetra.Data.Settings.LicExpiry < Lib.Utilities.CurrentTime())
            {
                this.btnPlay.IsEnabled = false;
            }
        }

        #endregion member functions

        #region Event Handlers

        /// <summary>
        /// Play either starts a new backup or resumes a paused one; StartBackup decides which.
        /// </summary>
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            StartBackup();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            PauseBackup();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            AbortBackup();
        }

        /// <summary>
        /// Toggles the details panel: the flag decides which visual state the button enters and
        /// which storyboard runs, then is flipped for the next click.
        /// </summary>
        private void btnDetails_Click(object sender, RoutedEventArgs e)
        {
           
            if (bDetailsOpen == true)
            {
                bDetailsOpen = false;
                VisualStateManager.GoToState(btnDetails, "DetailsClosed", true);
                // FindResource throws if no resource has this key, so the storyboard names must
                // match the XAML.
                Storyboard storyBoard = (Storyboard)this.FindResource("StoryboardDetailsClosed");
                storyBoard.Begin();
            }
            else
            {
                bDetailsOpen = true;
                VisualStateManager.GoToState(btnDetails, "DetailsOpen", true);
                Storyboard storyBoard = (Storyboard)this.FindResource("StoryboardDetailsOpen");
                storyBoard.Begin();
            }
        }

        #endregion event handlers

        #region user interface update

        /// <summary>
        /// Idle layout: only Play is visible.
        /// </summary>
        private void ShowStartBackup()
        {
            btnPlay.Visibility = Visibility.Visible;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Running layout: Pause and Stop are visible, Play is hidden.
        /// </summary>
        private void ShowBackupRunning()
        {
            btnPlay.Visibility = Visibility.Collapsed;

            btnPause.Visibility = Visibility.Visible;

            btnStop.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides all three buttons for states in which no user command should be sent.
        /// </summary>
        private void HideBackupCtrls()
        {
            btnPlay.Visibility = Visibility.Collapsed;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Paused layout: Play resumes the backup and Stop aborts it, Pause is hidden.
        /// </summary>
        private void ShowPausedCtrls()
        {
            btnPlay.Visibility = Visibility.Visible;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Visible;
        }

        // Checks for state Transition or any other new info which was not 
        // covered by 2 sec timer.
        public void CheckStateTransition(Lib.IpcChannel shm)
        {
            // Return if no new updates since last check
            if (shm.Engine.EngineState == OldEngineState
                && shm.Engine.BackupProcessState == OldProcessState)
            {
                return;
            }

            // Update
            OldEngineState = shm.Engine.EngineState;
            // Storing the new pair before drawing means each state combination is drawn once;
            // later ticks with the same pair return early.
            OldProcessState = shm.Engine.BackupProcessState;

            // Engine states not listed here change nothing on screen, though the new pair is still
            // remembered above.
            switch (OldEngineState)
            {
                // Engine not running. 
                // Observe states here for finished backup reports etc.
                case Lib.EngineStates.NONE:
                    {
                        // Always show temporaly and update as per new state
                        ShowStartBackup();

                        // With the engine stopped, process states not handled below keep their
                        // labels and only get the idle buttons set just above.
                        switch (OldProcessState)
                        {
                            case Lib.BackupProcessStates.NONE:
                                {
                                    lbStatus.Text = "Backup not running";
                                    lbFilesCompleted.Text = "";
                                    lbCurrFile.Text = "";
                                    lbCurrFileSize.Text = "";
                                    lbTotalFiles.Text = "";
                                    lbNewFiles.Text = "";
                                    lbFilesToUpload.Text = "";
                                    lbActiveUpload.Text = "";
                                    lbUploadStatus.Text = "";
                                    prog_Overall.Progress = 0; 
                                    prog_CurrFile.Progress = 0; 
                                }
                                break;

                            // A finished backup keeps the total, new-file, to-upload and upload
                            // lines, so the final figures stay visible while per-file text and
                            // both bars are cleared.
                            case Lib.BackupProcessStates.FINISHED:
                                {
                                    lbStatus.Text = "Backup completed";
                                    lbFilesCompleted.Text = "";
                                    lbCurrFile.Text = "";
                                    lbCurrFileSize.Text = "";
                                    lbActiveUpload.Text = "";                                    
                                    lbStartTime.Text = "";
                                    lbElapsedTime.Text = "";
                                    prog_Overall.Progress = 0; 
                                    prog_CurrFile.Progress = 0; 
                                }
                                break;

                            case Lib.BackupProcessStates.FINISHED_NO_NEW:
                                {
                                    lbStatus.Text = "Backup completed - Nothing new to backup";
                                    lbFilesCompleted.Text = "";
                                    lbCurrFile.Text = "";
                                    lbCurrFileSize.Text = "";
                                    lbActiveUpload.Text = "";
                                    lbStartTime.Text = "";
                                    lbElapsedTime.Text = "";

                                    prog_Overall.Progress = 0; 
                                    prog_CurrFile.Progress = 0; 
                                }
                                break;

                            // The error code picks the second line; two codes also replace the
                            // status line with a softer wording.
                            case Lib.BackupProcessStates.FATAL_ERROR:
                                {
                                    lbStatus.Text = "Backup finished with error";
                                    // Both server-side codes are reported as a connection failure.
                                    if (shm.Backup.ErrorCode == Data.WebApi.ErrorCodes.API_ERROR ||
                                        shm.Backup.ErrorCode == Data.WebApi.ErrorCodes.StorageException)
                                    {
                                        lbFilesCompleted.Text = "Unable to connect to server";
                                    }
                                    else if (shm.Backup.ErrorCode == Data.WebApi.ErrorCodes.OsSkipped)
                                    {
                                        lbStatus.Text = "Backup finished with errors";
                                        lbFilesCompleted.Text = "OS critical files skipped, see backup log";
                                    }
                                    else if (shm.Backup.ErrorCode == Data.WebApi.ErrorCodes.SomeSkipped)
                                    {
                                        lbStatus.Text = "Backup finished with warnings";
                                        lbFilesCompleted.Text = "Some critical files skipped, see backup log";
                                    }
                                    else
                                    {
                                        // Any other error code is shown by its ToString text.
                                        lbFilesCompleted.Text = shm.Backup.ErrorCode.ToString();
                                    }

                                    lbCurrFile.Text = "";
                                    lbCurrFileSize.Text = "";
                                    lbActiveUpload.Text = "";
                                    lbStartTime.Text = "";
                                    lbElapsedTime.Text = "";

                                    prog_Overall.Progress = 0; 
                                    prog_CurrFile.Progress = 0; 
                                }
                                break;
                        }
                    }
                    break;   
                    #region engine updating shm 
                // While the engine syncs its template database all buttons are hidden and only the
                // status line changes.
                case Lib.EngineStates.UPDATING:
                    HideBackupCtrls();
                    lbStatus.Text = "Syncing dedupe template database";
                    break;
                #endregion

                // Engine running
                case Lib.EngineStates.INIT:
                case Lib.EngineStates.RUNNING:
                case Lib.EngineStates.EXITING:
                    {
                        // Inner states decide the text and button layout while the engine is
                        // active.
                        switch (OldProcessState)
                        {
                            // These states leave labels and buttons exactly as the previous state
                            // drew them.
                            case Lib.BackupProcessStates.NONE:
                            case Lib.BackupProcessStates.ERROR:                            
                            case Lib.BackupProcessStates.DISABLED:
                            case Lib.BackupProcessStates.FINISHED:
                                // No action needed for this state
                                break;

                            #region all running states
                            // Each preparation step shows its own status with Pause and Stop
                            // available.
                            case Lib.BackupProcessStates.STARTING:
                                {
                                    lbStatus.Text = "Starting backup";
                                    ShowBackupRunning();
                                }
                                break;
                            case Lib.BackupProcessStates.LOAD_DB:
                                {
                                    lbStatus.Text = "Loading dedupe database";
                                    ShowBackupRunning();
                                }
                                break;

                            case Lib.BackupProcessStates.VSS_CREATE:
                                {
                                    lbStatus.Text = "Creating volume shadow copies";
                                    ShowBackupRunning();
                                }
                                break;

                            case Lib.BackupProcessStates.CHECK_FILES:                                
                                {
                                    lbStatus.Text = "Checking files and folders";
                                    ShowBackupRunning();
                                }
                                break;

                            case Lib.BackupProcessStates.CHECK_FILES_DONE:
                                {
                                    lbStatus.Text = "Checking files and folders - done";
                                    ShowBackupRunning();
                                }
                                break;
                            case Lib.BackupProcessStates.WRITE_FP:
                            case Lib.BackupProcessStates.WRITE_MP:                            
                                {
                                    lbStatus.Text = "Backup in progress";
                                    ShowBackupRunning();
                                }
                                break;

                            // Clean-up and save steps hide the buttons, so no command can be sent
                            // until the engine reports the next state.
                            case Lib.BackupProcessStates.VSS_CLOSE:
                                {
                                    lbStatus.Text = "Cleaning volume shadow copies";
                                    HideBackupCtrls();
                                }
                                break;
                            case Lib.BackupProcessStates.SAVE_DB:
                                {
                                    lbStatus.Text = "Saving dedupe database";
                                    HideBackupCtrls();
                                }
                                break;

                            case Lib.BackupProcessStates.PAUSING:
                                {
                                    lbStatus.Text = "Pausing backup process";
                                    HideBackupCtrls();
                                }
                                break;

                            // Only the paused state brings back Play, which StartBackup then turns
                            // into a resume.
                            case Lib.BackupProcessStates.PAUSED:
                                {
                                    lbStatus.Text = "Backup process paused by user";
                                    ShowPausedCtrls();
                                }
                                break;

                            case Lib.BackupProcessStates.ABORTING:
                                {
                                    lbStatus.Text = "Aborting backup process";
                                    HideBackupCtrls();
                                }
                                break;

                            case Lib.BackupProcessStates.SNAPSHOT_CLOSE:
                                {
                                    lbStatus.Text = "Backup completed - Waiting for upload to finish";
                                    HideBackupCtrls();
                                }
                                break;

                            case Lib.BackupProcessStates.UPLOADING_FINAL:
                                {
                                    lbStatus.Text = "Backup in progress - Waiting for upload to finish";
                                    ShowBackupRunning();
                                }
                                break;

                            // Only the text changes here; the buttons keep their last layout.
                            case Lib.BackupProcessStates.FINISHED_NO_NEW:
                                {
                                    lbStatus.Text = "Backup completed - Nothing new to backup";
                                }
                                break;

                            // Snapshot preparation starts after all files are written, so the
                            // per-file line is cleared and the completed line shows every file as
                            // done.
                            case Lib.BackupProcessStates.SNAPSHOT_PREPARE:
                                {
                                    lbStatus.Text = "Backup completed - Creating system snapshot";
                                    lbCurrFile.Text = "";
                                    lbCurrFileSize.Text = "";
                                    prog_CurrFile.Progress = 0;

                                    // Both count placeholders use argument 0 and both size
                                    // placeholders use argument 1, so 500 files of 2 GB reads as
                                    // 500/500 and 2 GB/2 GB.
                                    lbFilesCompleted.Text = String.Format("Files Completed: {0:N0}/{0:N0} [{1}/{1}]",
                                        shm.Backup.FilesToWrite, Data.Formatter.FormatSize(shm.Backup.FilesToWriteSize));

                                    HideBackupCtrls();
                                }
                                break;
                            case Lib.BackupProcessStates.SNAPSHOT_SUPER:
                                {
                                    lbStatus.Text = "Backup completed - Sending system snapshot";
                                    lbCurrFile.Text = "";
                                    lbCurrFileSize.Text = "";
                                    prog_CurrFile.Progress = 0;
                                    HideBackupCtrls();
                                }
                                break;

                            // A fatal error with the engine active only changes the status text;
                            // buttons stay as they were.
                            case Lib.BackupProcessStates.FATAL_ERROR:
                                {
                                    lbStatus.Text = "Backup Error";
                                }
                                break;

                            // Any process state not listed above is shown as finishing, with the
                            // buttons hidden.
                            default:
                                {
                                    lbStatus.Text = "Finishing backup";
                                    HideBackupCtrls();
                                }
                                break;
#endregion
                        }
                    }
                    break;
            }
        }

        // Updates Files info
        private void UpdateRunningStats(Telmetra.Lib.IpcChannel shm)
        {
            // Start time and done-size feed the ETA below; speed is overwritten with a
            // bytes-per-second rate once enough data exists.
            DateTime startTime = shm.Backup.BackupStartTime;
            double speed = shm.Backup.FilesToWriteSizeDone;

            // A start time with a year below this threshold, such as DateTime.MinValue, is treated
            // as not yet set and shows no start time.
            if (startTime.Year < 2016)
            {
                lbStartTime.Text = "";
                lbElapsedTime.Text = "Estimating ETA ...";
            }
            else
            {
                TimeSpan elapsedTime = DateTime.Now - startTime;
                lbStartTime.Text = String.Format("Started {0}", startTime);

                // ETA waits for at least 10 files and 8 MB written, which also keeps both
                // divisions below away from zero.
                if ((shm.Backup.FilesToWriteDone < 10) ||                     
                    (shm.Backup.FilesToWriteSizeDone < (8 * 1024 * 1024)))
                {
                    lbElapsedTime.Text = "Estimating ETA ...";
                }
                else
                {
                    double elapsedsecs = elapsedTime.TotalSeconds;

                    // Each estimate scales elapsed time by total/done and subtracts what has
                    // passed: 1000 MB total, 250 MB done and 100 s elapsed gives 400 - 100 = 300
                    // s.
                    double secsLeft1 = (shm.Backup.FilesToWriteSize * elapsedsecs) / shm.Backup.FilesToWriteSizeDone - elapsedsecs;
                    double secsLeft2 = (shm.Backup.FilesToWrite * elapsedsecs) / shm.Backup.FilesToWriteDone - elapsedsecs;

                    // Speed is the average byte rate since the start, not a recent sample.
                    if (elapsedsecs > 0)
                    {
                        speed = (shm.Backup.FilesToWriteSizeDone / elapsedsecs);
                    }

                    // Size-based and count-based estimates are blended 65/35; 300 s and 100 s give
                    // 195 + 35 = 230 s.
                    secsLeft1 = secsLeft1 * .65 + secsLeft2 * .35;

                    // Newest estimate goes in and the oldest drops out once there are more than
                    // 300, so the shown ETA is a moving average.
                    averageEtaSecs.Enqueue(secsLeft1);
                    if (averageEtaSecs.Count > 300)
                    {
                        averageEtaSecs.Dequeue();
                    }

                    // At least 60 samples, one per call in a write state, are needed before an ETA
                    // is shown.
                    if (averageEtaSecs.Count < 60)
                    {
                        lbElapsedTime.Text = "Estimating ETA ...";
                    }
                    else
                    {
                        // Convert.ToInt32 rounds the average to whole seconds, so the TimeSpan
                        // shows no fractional part.
                        double dRemainSeconds = Convert.ToDouble(Convert.ToInt32(averageEtaSecs.Average()));
                        TimeSpan ts = TimeSpan.FromSeconds(dRemainSeconds);
                        lbElapsedTime.Text = String.Format("ETA: {0}", ts);
                    }
                }
            }

            // updating stats
            lbTotalFiles.Text = String.Format("Total Files to Backup: {0:N0} [{1}]",
                            shm.Backup.TotalFiles,
                            Data.Formatter.FormatSize(shm.Backup.TotalSize));
            // The totals lines are refreshed on every call in checking and writing states, before
            // the current-file section.
            lbNewFiles.Text = String.Format("New Files to backup: {0:N0} [{1}]",
                                    shm.Backup.NewFiles,
                                    Data.Formatter.FormatSize(shm.Backup.NewSize));
            lbFilesToUpload.Text = String.Format("Files to Upload: {0:N0} [{1}]",
                                    shm.Backup.FilesToWrite,
                                    Data.Formatter.FormatSize(shm.Backup.FilesToWriteSize));

            // Completed line shows done over total for both count and size, plus the average rate
            // computed above.
            lbFilesCompleted.Text = String.Format("Files Completed: {0:N0}/{1:N0} [{2}/{3}] @ {4}",
                shm.Backup.FilesToWriteDone, shm.Backup.FilesToWrite,
                Data.Formatter.FormatSize(shm.Backup.FilesToWriteSizeDone),
                Data.Formatter.FormatSize(shm.Backup.FilesToWriteSize),
                Data.Formatter.FormatSpeed(speed));

            #region current file
            // Current-file figures only make sense while files are being written, so checking
            // states stop here.
            if (OldProcessState != Lib.BackupProcessStates.WRITE_FP &&
                OldProcessState != Lib.BackupProcessStates.WRITE_MP)
            {
                return;
            }

            // CurrentPath is joined directly with CurrFileName, so any separator between them must
            // already be in CurrentPath.
            lbCurrFile.Text = String.Format("{0}{1}",
                            shm.Backup.CurrentPath, shm.Backup.CurrFileName);

            // First sample seeds the baseline with the current progress.
            if (dtLastFileSpeedTime == DateTime.MinValue)
            {
                doLastFileSizeDone = shm.Backup.ActiveFileDone;
                // Backdating the time by one second makes the next check pass the half-second gate
                // at once, giving a first sample of zero bytes.
                dtLastFileSpeedTime = DateTime.Now.AddSeconds(-1);
            }

            // Seconds since the last sample, as a fraction, from the millisecond count.
            double secs = (DateTime.Now - dtLastFileSpeedTime).TotalMilliseconds / 1000;

            // Samples are taken only after more than half a second, so fast ticks don't produce
            // noisy rates.
            if (secs > .5) // Update around 1 second
            {                
                double sizeAmount = shm.Backup.ActiveFileDone - doLastFileSizeDone;

                // A drop in ActiveFileDone means a new file began, so its whole done amount counts
                // as sent since the last sample.
                if (sizeAmount < 0)
                {
                    sizeAmount = shm.Backup.ActiveFileDone;
                }

                double currspeed = sizeAmount / secs;

                // Dequeuing when over 10 before enqueuing keeps at most 11 samples: at 11, one
                // leaves and one enters.
                if (averageFileSpeed.Count > 10)
                {
                    averageFileSpeed.Dequeue();
                }

                averageFileSpeed.Enqueue(currspeed);

                doLastFileSizeDone = shm.Backup.ActiveFileDone;
                dtLastFileSpeedTime = DateTime.Now;
            }

            // average of 10 seconds
            if (averageFileSpeed.Count > 0)
            {
                // Negative averages are clamped to zero before formatting.
                double speedfile = averageFileSpeed.Average();

                if (speedfile < 0)
                {
                    speedfile = 0;
                }
                
                lbCurrFileSize.Text = String.Format("Current File: {0}/{1} @ {2}",
                                                        Data.Formatter.FormatSize(shm.Backup.ActiveFileDone),
                                                        Data.Formatter.FormatSize(shm.Backup.ActiveFileSize),
                                                        Data.Formatter.FormatSpeed(speedfile));
            }
            else
            {
                lbCurrFileSize.Text = String.Format("Current File: {0}/{1} @ {2}",
                        Data.Formatter.FormatSize(shm.Backup.ActiveFileDone),
                        Data.Formatter.FormatSize(shm.Backup.ActiveFileSize),
                        Data.Formatter.FormatSpeed(shm.Backup.ActiveFileDone));
            }


            // Bar shows the share of the active file done; a zero-size file is shown as complete
            // at 100.
            prog_CurrFile.Progress = (shm.Backup.ActiveFileSize > 0) ?
            (100 * shm.Backup.ActiveFileDone / shm.Backup.ActiveFileSize) : 100;

            #endregion            
        }

        // Updates backup update
        private void UpdateBackupProgress(Telmetra.Lib.IpcChannel shm)
        {
            // Overall progress is by bytes when the total size is known.
            if (shm.Backup.FilesToWriteSize > 0)
            {
                double progress = 0;
                // If done bytes exceed the total, the file count ratio is used instead.
                if (shm.Backup.FilesToWriteSizeDone > shm.Backup.FilesToWriteSize)
                {
                    if (shm.Backup.FilesToWrite > 0)
                    {
                        // For example 30 of 120 files written gives 25.
                        progress = 100 * shm.Backup.FilesToWriteDone / shm.Backup.FilesToWrite;
                    }
                    else
                    {
                        // With no file count to fall back on, progress is held at 99.
                        progress = 99;
                    }
                }
                else
                {
                    // Normal case: 50 MB done of 200 MB gives 25.
                    progress = 100 * shm.Backup.FilesToWriteSizeDone / shm.Backup.FilesToWriteSize;
                }

                // Capped so neither the bar nor the status text passes 100.
                if (progress > 100)
                {
                    progress = 100;
                }

                // N0 formats the percentage with no decimal places.
                lbStatus.Text = String.Format("Backup in progress - {0:N0}% Completed", progress);
                prog_Overall.Progress = progress;
            }
            else
            {
                prog_Overall.Progress = 0;
                lbStatus.Text = "Backup in progress";
            }
        }
        
        // Upload Progress update
        private void UpdateUploadProgress(Telmetra.Lib.IpcChannel shm)
        {
            // First call seeds the byte baseline and backdates the time by a second, as the
            // per-file speed does.
            if (dtLastSpeedTime == DateTime.MinValue)
            {
                doLastTotalSizeDone = shm.Upload.TotalBytesSent;
                dtLastSpeedTime = DateTime.Now.AddSeconds(-1);                
            }

            // Update States
            if (shm.Upload.IsServerError)
            {
                // A server error takes priority and is shown every call without touching the hold
                // counter.
                lbActiveUpload.Text = shm.Upload.StatusMessage;
            }
            else if (shm.Upload.UpdateMessage)
            {
                // A new status message is held for the next 10 calls so it isn't replaced at once
                // by the upload count.
                m_StatusCntr = 10;
                lbActiveUpload.Text = shm.Upload.StatusMessage;
                // The flag is cleared in the shared channel, so each message triggers the hold
                // only once.
                shm.Upload.UpdateMessage = false;
            }
            else if (m_StatusCntr > 0)
            {
                m_StatusCntr--;
                lbActiveUpload.Text = shm.Upload.StatusMessage;
            }
            else if (shm.Upload.Sending == true)
            {
                // While sending with no message to show, the line gives the number of parallel
                // uploads.
                lbActiveUpload.Text = String.Format("Active Uploads: {0}", shm.Upload.TurboCount);
            }
            else // IDLE (FINISHED)
            {
                lbActiveUpload.Text = "";
            }
            
            
            #region computing upload queue

            // The staging folder is rescanned at most every 3.5 seconds, since it reads the disk.
            if ((DateTime.Now - dtLastQueueSizeTime).TotalSeconds > 3.5)
            {
                dtLastQueueSizeTime = DateTime.Now;
                UpdateUploadQueueSize();
            }
            
            #endregion

            #region Total Uploaded

            // Speed Configuration
            double secs = (DateTime.Now - dtLastSpeedTime).TotalMilliseconds / 1000;

            if (secs > .5) // Update around 1 second
            {                
                // Bytes sent since the last sample, divided by the elapsed seconds, give one speed
                // sample.
                double sizeAmount = shm.Upload.TotalBytesSent - doLastTotalSizeDone;

                double currspeed = sizeAmount / secs;

                // Same 11-sample window as the per-file speed.
                if (averageSpeed.Count > 10)
                {
                    averageSpeed.Dequeue();
                }

                averageSpeed.Enqueue(currspeed);

                doLastTotalSizeDone = shm.Upload.TotalBytesSent;
                dtLastSpeedTime = DateTime.Now;
            }

            // average of 10 seconds
            if (averageSpeed.Count > 0)
            {
                double speed = averageSpeed.Average();

                if (speed < 0)
                {
                    speed = 0;
                }

                // Line combines total sent, smoothed speed, staged queue bytes and whether UDT is
                // enabled, which the label calls Turbo.
                lbUploadStatus.Text = String.Format(
                    "Total Uploaded: {0} @ {1}, Queue Size: {2} (Turbo: {3})",
                    Data.Formatter.FormatSize(shm.Upload.TotalBytesSent),
                           Data.Formatter.FormatSpeed(speed),
                           Data.Formatter.FormatSize(UploadQueueSize),
                           (shm.Upload.UdtEnabled) ? "ON" : "OFF");
            }
            else
            {
                lbUploadStatus.Text = String.Format(
                        "Total Uploaded: {0} @ {1}, Queue Size: {2} (Turbo: {3})",
                        Data.Formatter.FormatSize(shm.Upload.TotalBytesSent),
                        Data.Formatter.FormatSpeed(shm.Upload.TotalBytesSent),
                        Data.Formatter.FormatSize(UploadQueueSize), 
                        (shm.Upload.UdtEnabled) ? "ON" : "OFF");
                
            }

            #endregion total uploaded        
        }

        /// <summary>
        /// Builds the ABL panel text: either Inactive, or the ping server (or a placeholder while
        /// unknown) followed by the round-trip time in milliseconds.
        /// </summary>
        private void UpdateABLStats(Telmetra.Lib.IpcChannel shm)
        {
            var temp = new System.Text.StringBuilder();

            temp.Append("ABL State:\r\n");

            // Active is tested against zero, so any non-zero value counts as active.
            if (shm.ABL.Active == 0)
            {
                temp.Append("Inactive");
            }
            else
            {
                string pingServer = shm.ABL.PingServer;

                if (String.IsNullOrEmpty(pingServer))
                {
                    temp.Append("Determining Ping Server\r\n");
                }
                else
                {
                    temp.AppendFormat("Ping Server: {0}\r\n", shm.ABL.PingServer);
                }

                temp.AppendFormat("Current RTT: {0} ms", shm.ABL.RTT);
            }

            // Lines are joined with CRLF, so the text block shows them on separate lines.
            lbABLStats.Text = temp.ToString();
        }

        #endregion user interface update

        #region ui updating tick

        // Called by main UI tick reg
        public void UIUpdate_Tick()
        {
            // All state comes from the application's shared IpcChannel; the control keeps no copy
            // apart from the remembered states.
            App app = (App)Application.Current;

            // Valid license?
            if (!app.IpcChannel.License.Present)
            {
                // Until a license is present, buttons are hidden and nothing else is refreshed.
                lbStatus.Text = "Waiting to validate license";
                HideBackupCtrls();
                return;
            }

            // Check valid license 
            if (!app.IpcChannel.License.Valid)
            {
                lbStatus.Text = "License expired, please renew";
                HideBackupCtrls();
                return;
            }


            // Update ABL Stats First
            UpdateABLStats(app.IpcChannel);
            // ABL and upload lines refresh on every licensed tick, even while waiting for an abort
            // to take effect.
            UpdateUploadProgress(app.IpcChannel);

            // Check if waiting for state change
            if (WaitStateChange && (app.IpcChannel.Engine.BackupProcessState == ProcessWaitState))
            {
                // While the process still reports the state recorded at abort time, the state
                // redraw and stats are skipped, so the buttons AbortBackup hid stay hidden.
                return;
            }
            else
            {
                // Once the state has moved on, or no wait is pending, the flag is cleared and the
                // normal update runs.
                WaitStateChange = false;
            }

            // Always first check state transition
            // because if anything changes we must update it first
            // then only we need to check other stuff realted to running state
            // if required
            CheckStateTransition(app.IpcChannel);

            // Only an active engine needs per-tick figures; other engine states are fully drawn by
            // CheckStateTransition.
            switch (app.IpcChannel.Engine.EngineState)
            {
                case Lib.EngineStates.RUNNING:
                case Lib.EngineStates.EXITING:
                case Lib.EngineStates.INIT:
                    {
                        #region Running engine
                        // Uses the state stored by CheckStateTransition just above, so both agree
                        // within one tick.
                        switch (OldProcessState)
                        {
                            // Need to update in running state
                            case Lib.BackupProcessStates.CHECK_FILES:
                            case Lib.BackupProcessStates.CHECK_FILES_DONE:
                                // Checking states refresh counts but not the overall bar, which
                                // UpdateBackupProgress only sets during writes.
                                UpdateRunningStats(app.IpcChannel);
                                break;

                            case Lib.BackupProcessStates.WRITE_FP:
                            case Lib.BackupProcessStates.WRITE_MP:
                                UpdateRunningStats(app.IpcChannel);                      
                                // Both are called in write states: file counts and ETA first, then
                                // the overall percentage.
                                UpdateBackupProgress(app.IpcChannel);
                                break;

                            case Lib.BackupProcessStates.SNAPSHOT_SUPER:
                                {
                                    if (app.IpcChannel.Upload.SnapshotSize > 0)
                                    {
                                        // Snapshot progress by bytes: 30 MB of 120 MB gives 25
                                        // percent on the label and the bar.
                                        double progress = 100 * app.IpcChannel.Upload.SnapshotSizeDone / app.IpcChannel.Upload.SnapshotSize;
                                        lbFilesCompleted.Text = String.Format("Sent: {0:N0}% {1}/{2}",
                                                    progress,
                                                    Data.Formatter.FormatSize((long)app.IpcChannel.Upload.SnapshotSizeDone),
                                                    Data.Formatter.FormatSize((long)app.IpcChannel.Upload.SnapshotSize));
                                        prog_Overall.Progress = progress;
                                    }
                                    else
                                    {
                                        lbFilesCompleted.Text = String.Format("Sent: {0}", 
                                            Data.Formatter.FormatSize((long)app.IpcChannel.Upload.SnapshotSizeDone));

                                        prog_Overall.Progress = 0;
                                    }
                                }

                                // When nothing is sending and the last scan found no staged bytes,
                                // the start and ETA lines are cleared.
                                if ( ! app.IpcChannel.Upload.Sending &&
                                    (UploadQueueSize == 0))
                                {
                                    lbStartTime.Text = "";
                                    lbElapsedTime.Text = "";
                                }
                                break;

                            default:
                                // Irrelevant state - Dont update stuff here
                                break;
                        }
                        #endregion
                    }
                    break;
            }
        }

        #endregion ui updating timer

        #region online backup stuff

        /// <summary>
        /// Shows the same paused layout as ShowPausedCtrls.
        /// </summary>
        private void SetPausedStateCtrls()
        {
            btnPlay.Visibility = Visibility.Visible;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Visible;
        }

        // Make this a general purpose one
        private void ShowError(string mes)
        {
            // Shows a modal error box owned by the main window, so it blocks until dismissed.
            MessageBox.Show(Application.Current.MainWindow, mes, "Telmetra",
                    MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Ensures the service runs, then either resumes a paused backup or checks disk space and
        /// asks the service to start one, showing Play again on any failure.
        /// </summary>
        private void StartBackup()
        {
            App app = (App)Application.Current;

            // A negative result from CheckAndRunService ends the process through Environment.Exit.
            int ret = app.CheckAndRunService();
            if (ret < 0)
            {
                Environment.Exit(0);
                return;
            }

            // When the backup is paused, Play resumes it instead of starting a new one. A failed
            // resume call is reported and leaves Play shown. Otherwise Play stays hidden until a
            // later state change redraws the buttons.
            if (app.IpcChannel.Engine.BackupProcessState == Lib.BackupProcessStates.PAUSED)
            {
                // The client is disposed when the block ends, after the resume call or its
                // failure.
                using (Data.IPC.Client ipcClient = new Data.IPC.Client())
                {
                    try
                    {
                        ipcClient.Connect();
                        ipcClient.Control.ResumeBackup();
                    }
                    catch (Exception exp)
                    {
                        ShowError("Could not resume backup\n" + exp.Message);
                        return;
                    }
                }

                btnPlay.Visibility = Visibility.Collapsed;
                return;
            }

            // Buttons are hidden before the disk check so the same Play click can't start a second
            // request; each failure path below shows Play again.
            btnPlay.Visibility = Visibility.Collapsed;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Collapsed;

            // The free-space check runs before the service is asked to start. The drive named in
            // the message is the root of TelmetraDataPath.
            if ( ! Telmetra.Data.PathUtils.IsEnoughStageStorage())
            {
                string mes = "Low Disk Space!\n" +
                    "There is not enough disk space on drive {0} " +
                    "to start backup\n" +
                    "Please free some space and try again.";

                // The {0} in the message is filled with the root of the data path, such as a drive
                // letter.
                mes = String.Format(mes, 
                    System.IO.Path.GetPathRoot(Telmetra.Data.PathUtils.TelmetraDataPath));
                btnPlay.Visibility = Visibility.Visible;
                ShowError(mes);
                return;
            }

            using (Data.IPC.Client ipcClient = new Data.IPC.Client())
            {
                // Connect runs before the try, so only failures from the start call and the result
                // handling reach the catch below.
                ipcClient.Connect();
                try
                {
                    int ret2 = ipcClient.Control.StartOnlineBackup(true);

                    // Known negative codes get specific messages; 0 is success and any other value
                    // is shown as a raw error code.
                    switch (ret2)
                    {
                        case -11001:
                            {
                                btnPlay.Visibility = Visibility.Visible;
                                ShowError("Could not start backup, License Error\n" +
                                    "Please try again after few seconds");
                            }
                            break;

                        case -11002:
                            {
                                btnPlay.Visibility = Visibility.Visible;
                                ShowError("Could not start backup\n" +
                                    "Error: License is not valid\n" +
                                    "Please renew your Telmetra license.");
                            }
                            break;

                        case -11003:
                            {
                                btnPlay.Visibility = Visibility.Visible;
                                ShowError("Can not start backup\n" +
                                    "Error: Authentication Failed\n" +
                                    "Please contact Telmetra support.\t");                                    
                            }
                            break;

                        // Process only when succeed
                        case 0:
                            // On success all buttons stay hidden until the engine reports a new
                            // state and CheckStateTransition draws them.
                            break;

                        default:
                            {
                                btnPlay.Visibility = Visibility.Visible;
                                ShowError("Could not start backup process\n" +
                                    String.Format("Error Code: {0}", ret2));
                            }
                            break;
                    }
                }
                catch (Exception exp)
                {
                    // An exception from the start call restores Play and reports the message.
                    btnPlay.Visibility = Visibility.Visible;
                    ShowError("Could not start backup process\n" + exp.Message);
                }
            }
        }

        /// <summary>
        /// Ensures the service runs, hides the buttons and asks the service to pause.
        /// </summary>
        private void PauseBackup()
        {
            App app = (App)Application.Current;

            // As in StartBackup, a negative result ends the process.
            int ret = app.CheckAndRunService();
            if (ret < 0)
            {
                Environment.Exit(0);
                return;
            }

            // Controls are hidden straight away. The PAUSING and PAUSED states redraw them once
            // the service reports them; a failed call shows the running controls again.
            btnPlay.Visibility = Visibility.Collapsed;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Collapsed;

            using (Data.IPC.Client ipcClient = new Data.IPC.Client())
            {
                // Connect is outside the try, so only a failing pause call restores the running
                // layout.
                ipcClient.Connect();
                try
                {
                    ipcClient.Control.PauseBackup();
                }
                catch (Exception exp)
                {
                    ShowBackupRunning();
                    ShowError("Could not pause backup\n" + exp.Message);
                }
            }
        }

        /// <summary>
        /// Confirms with the user, hides the buttons, records the current process state as the one
        /// to wait past, then asks the service to abort.
        /// </summary>
        private void AbortBackup()
        {
            App app = (App)Application.Current;

            int ret = app.CheckAndRunService();
            if (ret < 0)
            {
                Environment.Exit(0);
                return;
            }

            // Answering No returns before any button or state change.
            string mes = "Are you sure to abort backup?";
            MessageBoxResult result = MessageBox.Show(Application.Current.MainWindow, mes, "Telmetra",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            btnPlay.Visibility = Visibility.Collapsed;
            btnPause.Visibility = Visibility.Collapsed;
            btnStop.Visibility = Visibility.Collapsed;

            // Setting the wait makes UIUpdate_Tick skip the redraw until the process state changes
            // from the one recorded next.
            WaitStateChange = true;
            // A failed abort call changes no state, so its catch drops the wait and shows the
            // buttons of the current state again.
            ProcessWaitState = app.IpcChannel.Engine.BackupProcessState;

            using (Data.IPC.Client ipcClient = new Data.IPC.Client())
            {
                ipcClient.Connect();
                try
                {
                    ipcClient.Control.AbortBackup();
                }
                catch (Exception exp)
                {
                    WaitStateChange = false;
                    // The recorded state decides which layout to restore: paused shows Play and
                    // Stop, anything else shows Pause and Stop.
                    if (ProcessWaitState == Lib.BackupProcessStates.PAUSED)
                    {
                        ShowPausedCtrls();
                    }
                    else
                    {
                        ShowBackupRunning();
                    }
                    ShowError("Could not abort backup\n" + exp.Message);
                }
            }
        }

        /// <summary>
        /// Sums the sizes of the staged upload files into UploadQueueSize, which feeds the upload
        /// line and the snapshot check in UIUpdate_Tick.
        /// </summary>
        private void UpdateUploadQueueSize()
        {
            // Only files matching *.ima directly in the staging folder are counted. GetFiles with
            // a pattern does not search subfolders. The engine makes the folder at its first
            // backup; until then the queue is empty.
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(QueueLocation);
            System.IO.FileInfo[] files = dir.Exists ? dir.GetFiles("*.ima") : new System.IO.FileInfo[0];

            // Byte total starts at zero, so an empty or absent folder gives a queue size of zero.
            long qsize = 0;
            foreach (System.IO.FileInfo file in files)
            {
                qsize += file.Length;
            }
            // Stored only after the full sum, so readers never see a partial total.
            UploadQueueSize = qsize;
        }
        
        #endregion 
    }
}
