/*
 * Backs a WPF settings panel that loads a shared client settings object from the application's
 * sync database, lets the user edit exclusion lists, volume choices, throttling and a backup
 * schedule, and then sends the edited object to the engine over an IPC client. UpdateUI pulls
 * fresh settings and makes them the DataContext, so bound controls and the button handlers all
 * edit that one object; nothing is written back until the save button runs. Two flags guard this
 * flow: bSkipLoading stops UpdateUI from replacing the object while a file or folder dialog is
 * open, and bInitializing keeps checkbox handlers from writing to the database during
 * construction. Saving first turns the schedule controls into a start time, then checks throttle
 * input, and finally saves on a pool thread, reporting errors back on the UI thread.
 */
namespace Telmetra.UI
{
    using System;

    using Telmetra.Data.IPC;

    /// <summary>
    /// Interaction logic for SettingsCtrl.xaml
    /// </summary>
    public partial class SettingsCtrl
    {
        #region Fields

        /// <summary>
        /// regular expression rejecting non-numeric input
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _regex = new System.Text.RegularExpressions.Regex("[^0-9.-]+");

        /// <summary>
        /// don't reload settings into the controls when true
        /// </summary>
        private bool bSkipLoading;

        /// <summary>
        /// True from construction until a dispatcher callback queued in the constructor runs;
        /// chkFirstBackupRunAnyTime_Checked ignores changes while it is set, so the initial
        /// IsChecked assignment is not written to the sync database.
        /// </summary>
        private bool bInitializing = true;

        /// <summary>
        /// local copy of client settings passed from database
        /// </summary>
        private Telmetra.Data.ClientSettings settings;

        /// <summary>
        /// last folder selected by user
        /// </summary>
        private string lastSelectedFolder;

        /// <summary>
        /// last media path selected by user
        /// </summary>
        private string lastSelectedFilePath;

        /// <summary>
        /// parent window
        /// </summary>
        public System.Windows.Window wParent;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsCtrl"/> class.
        /// </summary>
        public SettingsCtrl()
        {
            // Controls named in the markup exist only after this call, so every control access
            // below must follow it.
            this.InitializeComponent();

            bSkipLoading = false;

            // The three delete buttons stay disabled until their list reports a selection in the
            // SelectionChanged handlers below.
            btnDelExcludeFiles.IsEnabled = false;
            btnDelExcluFiles.IsEnabled = false;
            btnDelExcluFolders.IsEnabled = false;

            // The debug flags panel is hidden until btnShowDebugFlags_Click shows it.
            borDebug.Visibility = System.Windows.Visibility.Hidden;

            this.calendar.SelectionMode = System.Windows.Controls.CalendarSelectionMode.SingleDate;

            chkFirstBackupRunAnyTime.IsChecked = false;


            // BeginInvoke queues the reset behind work already waiting on the dispatcher, so the
            // flag stays set for checkbox events raised while the control is still being built.
            Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    bInitializing = false;
                }));
        }

        #endregion

        #region User-Interface

        /// <summary>
        /// update data sources of user-interface
        /// </summary>
        public void UpdateUI()
        {
            // don't update controls currently being used by user (for all windows)
            if (bSkipLoading == true)
            {
                // An open dialog set this flag; returning here leaves this.settings and the
                // DataContext untouched so edits in progress are not replaced by a fresh copy from
                // the database.
                return;
            }

            App app = (App)System.Windows.Application.Current;
            // Each call replaces the local copy, so unsaved edits made to the previous object are
            // discarded once UpdateUI runs with the flag clear.
            this.settings = app.m_SyncDb.GetSettings();
            this.DataContext = this.settings;

            chkFirstBackupRunAnyTime.IsChecked = app.m_SyncDb.FirstBackupRunAnyTime;

            // hide it after the first backup is complete
            chkFirstBackupRunAnyTime.Visibility 
                = app.m_SyncDb.FirstBackupCompleted ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            // The save warning is shown whenever the engine is in any state other than Inactive.
            gridSaveWarning.Visibility = app.IpcChannel.Engine.EngineState == Telmetra.Lib.EngineStates.Inactive
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            // A stored time of zero or less leaves the date and time controls as they were.
            if (this.settings.NextBackupStartTime > 0)
            {
                var nextStart = Telmetra.Lib.Utilities.GetDateTime(this.settings.NextBackupStartTime);

                this.calendar.SelectedDate = nextStart;
                      
                // Converts the 24-hour value to a 12-hour value; the hours combo lists 1 to 12, so
                // index is hour minus one and 12 maps to index 11. Example: 15:37 gives nHour 3,
                // hour index 2, minute index 37/15 = 2 (the 30-minute entry), and PM index 1;
                // 00:10 gives nHour 0, hour index 11, AM.
                int nHour = (nextStart.Hour > 11) ? (nextStart.Hour - 12) : nextStart.Hour;
                this.combHours.SelectedIndex = (nHour == 0) ? 11 : nHour - 1;

                // Integer division rounds down to the quarter hour, so minutes 0 to 14 map to
                // index 0 and 45 to 59 to index 3.
                this.combMins.SelectedIndex = nextStart.Minute / 15;

                this.combAmpm.SelectedIndex = (nextStart.Hour > 11) ? 1 : 0;
            }
        }


        #endregion

        #region Button Events - General Tab

        /// <summary>
        /// delete selected file type from list
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnDelExcluFiles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removes from the bound settings list, which updates the list box; a value not in the
            // list is left alone.
            string value = this.lstSkipFiles.SelectedValue.ToString();
            if (this.settings.ExcludeFileTypes.Contains(value))
            {
                this.settings.ExcludeFileTypes.Remove(value);
            }
        }

        /// <summary>
        /// add new file type to filter out
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnAddExcluFiles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The text box is cleared before the empty check, so it is emptied on every add
            // attempt.
            string value = this.txtSkipFile.Text;
            this.txtSkipFile.Text = string.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            
            //
            // some basic strings formatting
            //

            if (!value.StartsWith("*."))
            {
                // Normalizes to the "*.ext" form: ".txt" and "*txt" and "txt" all become "*.txt",
                // while "*.txt" is kept unchanged by the outer test.
                if (value.StartsWith("."))
                {
                    value = "*" + value;
                }
                else if (value.StartsWith("*"))
                {
                    value = string.Format("*.{0}", value.Substring(1));
                }
                else
                {
                    value = string.Format("*.{0}", value);
                }
            }

            // The check runs on the normalized value, so "txt" and "*.txt" do not create two
            // entries.
            if (!this.settings.ExcludeFileTypes.Contains(value))
            {
                this.settings.ExcludeFileTypes.Add(value);
            }
        }

        /// <summary>
        /// delete specified excluded file from list
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnDelExcludeFiles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string path = this.lstExcludeFiles.SelectedValue.ToString();
            if (this.settings.ExcludeFiles.Contains(path))
            {
                this.settings.ExcludeFiles.Remove(path);
            }
        }

        /// <summary>
        /// add new file to exclude list
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnAddExcludeFiles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Held true for the whole time the modal dialog is open and cleared after it closes,
            // whatever the result, so UpdateUI calls made meanwhile return early.
            bSkipLoading = true;
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "All Files (*.*)|*.*";

            if (!string.IsNullOrEmpty(this.lastSelectedFilePath))
            {
                // Reopens the dialog in the folder of the last file the user picked in this
                // control.
                fileDialog.InitialDirectory = this.lastSelectedFilePath;
            }

            if (fileDialog.ShowDialog() == true)
            {
                string path = fileDialog.FileName;

                // Only the directory part is kept, since it is used as the dialog's starting
                // folder next time.
                this.lastSelectedFilePath = Telmetra.Data.PathUtils.GetDirectoryName(path);

                if (!this.settings.ExcludeFiles.Contains(path))
                {
                    this.settings.ExcludeFiles.Add(path);
                }
            }
           
            bSkipLoading = false;
        }

        /// <summary>
        /// delete currently selected excluded folder
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnDelExcluFolders_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same removal pattern as the file lists: the path is removed from the bound settings
            // only if present.
            string path = this.lstSkipFolders.SelectedValue.ToString();
            if (this.settings.ExcludeFolders.Contains(path))
            {
                this.settings.ExcludeFolders.Remove(path);
            }
        }

        /// <summary>
        /// add new folder to exclude list
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnAddExcluFolders_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Suppresses reloading during the folder dialog, for the same reason as in
            // btnAddExcludeFiles_Click.
            bSkipLoading = true;
            var pathDialog = new System.Windows.Forms.FolderBrowserDialog();
            
            if (!string.IsNullOrEmpty(this.lastSelectedFolder))
            {
                pathDialog.SelectedPath = this.lastSelectedFolder;
            }
            else
            {
                // With no earlier choice the browser starts at the computer root.
                pathDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            }

            if (pathDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = pathDialog.SelectedPath;
                // Remembered so the next folder dialog opens at this folder.
                this.lastSelectedFolder = pathDialog.SelectedPath;

                if (!this.settings.ExcludeFolders.Contains(path))
                {
                    this.settings.ExcludeFolders.Add(path);
                }
            }

            bSkipLoading = false;
        }
        #endregion

        #region Button and List Box Events

        /// <summary>
        /// Animates the tab indicator rectangles over 400 ms: the one for the currently selected
        /// tab shrinks to width 0 while opening grows to w, and the tab index changes to idx only
        /// when the storyboard completes, so the page switches after the animation.
        /// </summary>
        private void AnimateTabSelect(System.Windows.Shapes.Rectangle opening, double w, int idx)
        {
            // Closing tab animation
            var closingAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            var closingKeyFrame = new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)));

            System.Windows.Shapes.Rectangle closing;
            switch (tabControl.SelectedIndex)
            {
                case 0: { closing = rectangleg; break; }
                case 1: { closing = rectanglec; break; }
                case 2: { closing = rectangles; break; }
                case 3: { closing = rectangler; break; }
                // A selected index outside 0 to 3 returns before any animation is built, so the
                // tab is not changed.
                default: return;
            }

            // Targets are set by name, so each rectangle needs a name that resolves within this
            // control, where Begin(this) starts the storyboard.
            System.Windows.Media.Animation.Storyboard.SetTargetName(closingAnimation, closing.Name);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(closingAnimation, new System.Windows.PropertyPath(System.Windows.FrameworkElement.WidthProperty));
            closingAnimation.KeyFrames.Add(closingKeyFrame);

            // Opening tab animation
            var openingAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            var openingKeyFrame = new System.Windows.Media.Animation.EasingDoubleKeyFrame(w, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)));

            System.Windows.Media.Animation.Storyboard.SetTargetName(openingAnimation, opening.Name);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(openingAnimation, new System.Windows.PropertyPath(System.Windows.FrameworkElement.WidthProperty));
            openingAnimation.KeyFrames.Add(openingKeyFrame);

            // Combined
            System.Windows.Media.Animation.Storyboard storyboard = new System.Windows.Media.Animation.Storyboard();
            storyboard.Children.Add(closingAnimation);
            storyboard.Children.Add(openingAnimation);
            // Setting the index inside Completed delays the page switch until both width
            // animations finish.
            storyboard.Completed += delegate(object sender, EventArgs e)
            {
                tabControl.SelectedIndex = idx;
            };

            storyboard.Begin(this);
        }

        private void tbtnGeneral_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clicking the tab that is already selected does nothing, which avoids shrinking and
            // regrowing the same rectangle.
            if (tabControl.SelectedIndex == 0)
                return;

            // The width passed is the target width the selected tab's rectangle animates to; each
            // tab button passes its own width.
            AnimateTabSelect(rectangleg, 62, 0);
        }

        private void tbtnControl_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (tabControl.SelectedIndex == 1)
                return;

            AnimateTabSelect(rectanglec, 60, 1);
        }

        private void tbtnSchedule_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (tabControl.SelectedIndex == 2)
                return;

            AnimateTabSelect(rectangles, 70, 2);
        }

        private void tbtnReporting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (tabControl.SelectedIndex == 3)
                return;

            AnimateTabSelect(rectangler, 133, 3);
        }

        private void lstSkipFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A selected index of -1 means no item is selected, which disables the delete button
            // so its handler is only reachable with a selection.
            this.btnDelExcluFiles.IsEnabled = this.lstSkipFiles.SelectedIndex >= 0;
        }

        private void lstExcludeFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.btnDelExcludeFiles.IsEnabled = this.lstExcludeFiles.SelectedIndex >= 0;
        }

        private void lstSkipFolders_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.btnDelExcluFolders.IsEnabled = this.lstSkipFolders.SelectedIndex >= 0;
        }

        #endregion

        /// <summary>
        /// show error message
        /// </summary>
        /// <param name="mes">message</param>
        private void ShowError(string mes)
        {
            System.Windows.MessageBox.Show(this.wParent, mes, "Telmetra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        #region Check Box Events

        /// <summary>
        /// when the check status of any volume changes
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void VolumeCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            bool bAllSelected = true;
            // BackupFullSystem becomes true only when every volume is selected; the loop stops at
            // the first unselected one, and an empty volume list leaves it true.
            foreach (var volume in this.settings.Volumes)
            {
                if (!volume.SelectedForBackup)
                {
                    bAllSelected = false;
                    break;
                }
            }

            this.settings.BackupFullSystem = bAllSelected;
        }

        private void chkBackupFullSystem_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // if this is checked at the time when user clicks it, check all the sub boxes
            if (chkBackupFullSystem.IsChecked == true)
            {
                foreach (var volume in this.settings.Volumes)
                {
                    volume.SelectedForBackup = true;
                }
            }
        }

        private void txtSkipFile_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Reuses the add button's logic on Enter; passing null is possible because the add
                // handler never reads its event arguments.
                this.btnAddExcluFiles_Click(sender, null);
            }
        }
        #endregion

        #region Throttle

        /// <summary>
        /// event for validating throttle rate
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void txtABLMaxRTT_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The pattern matches any run of characters other than digits, '.' and '-', and
            // marking such input handled stops it reaching the text box; for example typing "a" is
            // dropped while "5" or "-" is accepted.
            e.Handled = _regex.IsMatch(e.Text);
        }

        #endregion

        #region Schedule Tab

        /// <summary>
        /// Validates the schedule and, as a side effect, writes the computed start into
        /// settings.NextBackupStartTime; with automatic backup disabled it returns true and leaves
        /// the stored time as it was.
        /// </summary>
        private bool IsScheduleValid()
        {
            if (chkEnableAutoBackup.IsChecked == true)
            {
                if (this.calendar.SelectedDate == null)
                {
                    ShowError("Please select a start date and time and try again\t");
                    return false;
                }

                // Starts at local midnight of the chosen day, then adds the hour, the PM offset
                // and the minutes chosen in the combos.
                DateTime nStart = new DateTime(this.calendar.SelectedDate.Value.Year, calendar.SelectedDate.Value.Month, calendar.SelectedDate.Value.Day, 0, 0, 0, DateTimeKind.Local);
                // Hour index 11 stands for 12 and adds nothing, so 12 AM is midnight and 12 PM is
                // noon. Example: index 2 (3 o'clock) with PM adds 3 then 12 hours, giving 15:00.
                if (combHours.SelectedIndex < 11)
                {
                    nStart = nStart.AddHours(System.Convert.ToDouble(combHours.SelectedIndex + 1));
                }

                if (combAmpm.SelectedIndex > 0)
                {
                    nStart = nStart.AddHours(12);
                }

                // Minute index 0 adds nothing; indices 1 to 3 add 15, 30 and 45 minutes.
                switch (combMins.SelectedIndex)
                {
                    case 1:
                        nStart = nStart.AddMinutes(15);
                        break;
                    case 2:
                        nStart = nStart.AddMinutes(30);
                        break;
                    case 3:
                        nStart = nStart.AddMinutes(45);
                        break;
                }

                // set to future time
                if (nStart < (DateTime.Now.AddMinutes(1)))
                {
                    // Moves a past start forward by whole repeat intervals until it is no longer
                    // before now. Example: start 09:00 today, now 10:20, unit index 0 (hours) and
                    // repeat index 1 (every 2) gives 11:00. A start within the next minute enters
                    // the outer branch but is not moved.
                    while (nStart < DateTime.Now) 
                    {
                        switch (this.combRepeatUnit.SelectedIndex)
                        {
                            case 0:
                                // The repeat count is the combo index plus one; units are hours,
                                // days, weeks (seven days each) and months for indices 0 to 3.
                                nStart = nStart.AddHours((this.combRepeatNum.SelectedIndex + 1));
                                break;
                            case 1:
                                nStart = nStart.AddDays((this.combRepeatNum.SelectedIndex + 1));
                                break;
                            case 2:
                                nStart = nStart.AddDays((7 * (this.combRepeatNum.SelectedIndex + 1)));
                                break;
                            case 3:
                                nStart = nStart.AddMonths((this.combRepeatNum.SelectedIndex + 1));
                                break;
                        }
                    }
                }

                // Stored in the local settings object only; it reaches the engine when the save
                // task sends the object.
                settings.NextBackupStartTime = Telmetra.Lib.Utilities.MakeTime(nStart);
            }

            return true;
        }

        #endregion

        #region Save To Database

        /// <summary>
        /// write everything to database
        /// </summary>
        /// <param name="sender">trigger</param>
        /// <param name="e">arguments</param>
        private void btnSaveSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Settings are null until UpdateUI has run once, so save does nothing before then.
            if (this.settings == null)
            {
                return;
            }

            // The schedule is checked and written first, so a later throttle error still leaves
            // the computed start time in the local settings.
            if (!IsScheduleValid())
            {
                return;
            }

            if (this.settings.EnableABL)
            {
                // The throttle target is only checked when ABL is enabled; a disabled ABL saves
                // whatever text is present.
                if (this.settings.ABLMaxRTT == "")
                {
                    ShowError("Please set ping target.\t");
                    return;
                }

                // The input filter lets '.' and '-' through, so a target that is no whole number is
                // rejected here like zero.
                int nMaxRTT;
                if (!int.TryParse(this.settings.ABLMaxRTT, out nMaxRTT) || nMaxRTT == 0)
                {
                    ShowError("Please set non-zero ping target.\t");
                    return;
                }
            }

            // The save runs on a pool thread, so the button returns before the save finishes.
            // A failed or refused save is reported to the user on the UI thread.
            var saveSettingsThread = new System.Threading.Tasks.Task(() =>
            {
                using (Client client = new Client())
                {
                    client.Connect();

                    try
                    {
                        // A non-zero return is turned into an exception so that engine refusals
                        // and call failures share the same error path below.
                        int ret = client.Control.SaveSettings(this.settings);
                        if (ret != 0)
                        {
                            throw new Exception(string.Format("Error Code: {0}", ret));
                        }
                    }
                    catch (Exception exp)
                    {
                        // ShowError opens a message box owned by wParent, which must happen on the
                        // UI thread, hence the dispatch from the pool thread.
                        Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                ShowError(string.Format("Could not save settings\n{0}", exp.Message));
                            }));
                    }
                }
            });

            // Start returns at once; the client is disposed by the using block when the task
            // finishes.
            saveSettingsThread.Start();
        }

        #endregion

        private void btnCloseFlags_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            borDebug.Visibility = System.Windows.Visibility.Hidden;
        }

        private void btnShowDebugFlags_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            borDebug.Visibility = System.Windows.Visibility.Visible;
        }

        private void chkLeaveSnapshot_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // IsChecked.Value throws when the box is indeterminate, and any failure to store
                // the flag lands in the catch, which resets the box to the stored value so the two
                // stay in step.
                Telmetra.Data.Settings.LeaveSnapshot = chkLeaveSnapshot.IsChecked.Value;
            }
            catch (Exception)
            {
                chkLeaveSnapshot.IsChecked = Telmetra.Data.Settings.LeaveSnapshot;
            }
        }

        private void chkEnableDebugLogs_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Same pattern as the snapshot flag: on any failure the box is reset from the
                // stored debug logging value.
                Telmetra.Data.Settings.EnableDebugLogging = chkEnableDebugLogs.IsChecked.Value;
            }
            catch (Exception)
            {
                chkEnableDebugLogs.IsChecked = Telmetra.Data.Settings.EnableDebugLogging;
            }
        }

        private void lbAboutIIP_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void chkFirstBackupRunAnyTime_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Skips the change raised while the constructor sets the initial state, before the
            // queued reset clears bInitializing.
            if (bInitializing)
                return;

            // An indeterminate box counts as unchecked, because only true compares equal here.
            bool bChecked = chkFirstBackupRunAnyTime.IsChecked == true;
            var app = (App)System.Windows.Application.Current;
            // Written straight to the sync database, unlike the other settings, which wait for the
            // save button.
            app.m_SyncDb.FirstBackupRunAnyTime = bChecked;
        }
    }
}
