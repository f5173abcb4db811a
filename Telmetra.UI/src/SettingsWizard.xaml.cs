/*
 * Runs a first-run settings wizard that walks the user through a fixed sequence of pages and then
 * saves a ClientSettings object. Clicking Get Started merges the detected drives into the settings
 * on a worker thread, then builds one check box per volume on the UI thread. btnNext_Click and
 * btnBack_Click move an integer page index and slide the matching pages in and out through shared
 * storyboards. Exclusion lists are bound directly to the settings collections, so edits land in
 * settings at once. SaveSettings copies the remaining control values into settings and then sends
 * them over IPC and the web API on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Telmetra.Data.WebApi;
using Telmetra.Lib;
using Utilities = Telmetra.Lib.Utilities;

namespace Telmetra.UI
{
    /// <summary>
    /// Interaction logic for SettingsWizard.xaml
    /// </summary>
    public partial class SettingsWizard : Window
    {
        /// <summary>
        /// Index of the visible page: 0 drives, 1 excluded file types, 2 excluded folders, 3 backup
        /// schedule, 4 schedule options, 5 disk speed, 6 upload speeds, 7 email notifications.
        /// </summary>
        private int iWizardPage;
        private ClientSettings settings;
        /// <summary>
        /// Page currently shown. It stays null until Get Started finishes, which SaveSettings
        /// checks before animating.
        /// </summary>
        private Grid currentPage;
        /// <summary>
        /// One check box per entry in settings.Volumes, in the same order. Each box's DataContext
        /// is its Volume.
        /// </summary>
        private List<CheckBox> driveList;

        public SettingsWizard(ClientSettings origSettings)
        {
            InitializeComponent();

            btnBack.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Collapsed;

            driveList = new List<CheckBox>();
            // origSettings may be null. Window_Loaded replaces a null with a new ClientSettings.
            this.settings = origSettings;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            gridLogo.Visibility = Visibility.Visible;
            PageWelcome.Visibility = Visibility.Visible;

            // Initialize Settings
            settings = settings ?? new ClientSettings();
            // Null collections are replaced with empty ones, because the bindings below and the
            // add/remove handlers use them directly.
            settings.EmailRecipients = settings.EmailRecipients ?? new System.Collections.ObjectModel.ObservableCollection<EmailRecipient>();
            settings.Volumes = settings.Volumes ?? new System.Collections.ObjectModel.ObservableCollection<Volume>();
            settings.ExcludeFileTypes = settings.ExcludeFileTypes ?? new System.Collections.ObjectModel.ObservableCollection<string>();
            settings.ExcludeFolders = settings.ExcludeFolders ?? new System.Collections.ObjectModel.ObservableCollection<string>();
            // These four values are overwritten whatever origSettings held.
            settings.AutoBackupRepeateNumber = 0;
            settings.AutoBackupRepeateUnit = 1;
            settings.GlobalLogLevel = LogLevel.CONSOLE_ONLY;
            settings.JoinIIP = false;

            var dayList = new System.Collections.ObjectModel.ObservableCollection<String>();
            // Builds the items " 1" through " 31". Index i stands for day i + 1, which
            // SaveSettings relies on.
            for (int i = 0; i < 31; i++) { dayList.Add(" " + (i + 1)); }
            combDay.ItemsSource = dayList;

            // Bind Controls
            dgRecipients.ItemsSource = settings.EmailRecipients;
            excludeFiles.ItemsSource = settings.ExcludeFileTypes;
            excludeFolders.ItemsSource = settings.ExcludeFolders;

            // Set Defaults
            if (DateTime.Now.Year < 2015)
            {
                combYear.SelectedIndex = 0;
            }
            else
            {
                // Year index 0 is the base year used by SaveSettings, so a clock earlier than that
                // year falls back to index 0.
                combYear.SelectedIndex = (DateTime.Now.Year - 2015);
            }
            combMonth.SelectedIndex = (DateTime.Now.Month - 1);
            combDay.SelectedIndex = (DateTime.Now.Day - 1);
            // Hour index 8 with the second AM/PM entry becomes 21:00 once SaveSettings converts
            // it.
            combHour.SelectedIndex = 8;
            combMinutes.SelectedIndex = 0;
            combAmPm.SelectedIndex = 1;
            chkRunSooner.IsChecked = true;
            chkEnableBackupTimeout.IsChecked = false;
            combBackupTimeout.SelectedIndex = 22;
            radFlatout.IsChecked = true;
            chkEnableHighSpeed.IsChecked = true;
            chkEnableEmail.IsChecked = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by a left press anywhere that doesn't handle the event
            // itself.
            DragMove();
        }

        #region Wizard Controls

        /// <summary>
        /// Retargets the shared "SlideOutIn" storyboard before starting it. Children 0 and 1
        /// animate the incoming and outgoing grids, and children 2 and 3 animate elements named
        /// "trans" plus the outgoing and incoming grid names. Every page therefore needs a
        /// transform named that way, and the resource must have at least four children.
        /// </summary>
        private void DoAnimation(Grid eleIn, Grid eleOut)
        {
            string strEleNameIn = eleIn.Name;
            string strEleNameOut = eleOut.Name;
            string strTransName1 = "trans" + eleOut.Name;
            string strTransName2 = "trans" + eleIn.Name;

            Storyboard sb = (Storyboard)this.FindResource("SlideOutIn");

            Storyboard.SetTargetName(sb.Children[0],strEleNameIn);
            Storyboard.SetTargetName(sb.Children[1], strEleNameOut);
            Storyboard.SetTargetName(sb.Children[2], strTransName1);
            Storyboard.SetTargetName(sb.Children[3], strTransName2);
            sb.Begin();
        }
        /// <summary>
        /// Same as DoAnimation but uses "SlideOutInBack", and the parameters are in (outgoing,
        /// incoming) order.
        /// </summary>
        private void DoBackAnimation(Grid eleOut, Grid eleIn)
        {
            string strEleNameIn = eleIn.Name;
            string strEleNameOut = eleOut.Name;
            string strTransName1 = "trans" + eleOut.Name;
            string strTransName2 = "trans" + eleIn.Name;

            Storyboard sb = (Storyboard)this.FindResource("SlideOutInBack");

            Storyboard.SetTargetName(sb.Children[0], strEleNameIn);
            Storyboard.SetTargetName(sb.Children[1], strEleNameOut);
            Storyboard.SetTargetName(sb.Children[2], strTransName1);
            Storyboard.SetTargetName(sb.Children[3], strTransName2);
            sb.Begin();
        }

        private void btnGetStarted_Click(object sender, RoutedEventArgs e)
        {
            lbStatus.Text = "Please wait ...";
            btnGetStarted.Visibility = Visibility.Collapsed;
            // Drive discovery runs off the UI thread. Check boxes and page changes are posted back
            // through the Dispatcher, since WPF controls can only be touched on their own thread.
            new Thread(() =>
            {
                InitializeWizard();
                this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var vol in settings.Volumes)
                        {
                            var cb = new CheckBox();
                            cb.Style = (Style)this.FindResource("DriveCheckBoxStyle");
                            cb.DataContext = vol;
                            // The same handler serves both Checked and Unchecked, so a box's
                            // Volume.SelectedForBackup follows its state in both directions.
                            cb.Checked += chkBackupAll_Checked;
                            cb.Unchecked += chkBackupAll_Checked;
                            driveList.Add(cb); 
                        }
                        systemDrives.ItemsSource = driveList;
                        // Drives the chkBackupAll branch of chkBackupAll_Checked, which checks
                        // every drive box and so marks every volume selected.
                        chkBackupAll.IsChecked = true;
                        chkEnableAutoBackup.IsChecked = true;

                        Storyboard sb = (Storyboard)this.FindResource("GetStartedStoryBoard");
                        DoAnimation(PageSelectDrives, PageWelcome);
                        sb.Begin();
                        currentPage = PageSelectDrives;
                        btnNext.Visibility = Visibility.Visible;
                    }));
            }).Start();
        }
        /// <summary>
        /// Adds each detected drive whose MountPoint isn't already in settings.Volumes. Existing
        /// entries, and their SelectedForBackup flags, are kept as they are. It then waits two
        /// seconds before returning, which delays the page change.
        /// </summary>
        private void InitializeWizard()
        {
            var Disks = DiskInfoEx.GetSystemDrives(false);
            foreach (var item in Disks)
            {
                var dr = settings.Volumes.Where(x => x.MountPoint == item.MountPoint).FirstOrDefault();
                if (dr == null)
                {
                    settings.Volumes.Add(item);
                }
            }
            Thread.Sleep(2000);
        }
        /// <summary>
        /// Handles both the "back up all" box and every drive box, then rebuilds the summary from
        /// settings.Volumes. Checking "all" checks each drive box, and each box raises this handler
        /// again. Unchecking a single drive clears "all".
        /// </summary>
        private void chkBackupAll_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == chkBackupAll)
            {
                // Backup All is being clicked
                if (chkBackupAll.IsChecked == true)
                {
                    foreach (var driveBox in driveList)
                    {
                        driveBox.IsChecked = true;
                    }
                }
            }
            else
            {
                var chkBox = (CheckBox)sender;
                var vol = (Volume)chkBox.DataContext;
                vol.SelectedForBackup = chkBox.IsChecked.Value;
                if (!chkBox.IsChecked.Value)
                {
                    chkBackupAll.IsChecked = false;
                }
            }

            string Selection = "";
            bool Checked = true;
            ulong SizeToBackup = 0;
            foreach (var item in settings.Volumes)
            {
                // Ends true only when every volume is selected. With no volumes it stays true,
                // while Selection stays empty.
                Checked = Checked && item.SelectedForBackup;
                if (item.SelectedForBackup)
                {
                    // Takes the drive letter only. With C and D selected the loop builds "C, D, ",
                    // then Trim gives "C, D," and TrimEnd gives "C, D".
                    Selection += item.MountPoint.Substring(0, 1) + ", ";
                    // Estimated size is used space, which is VolumeSize minus FreeSpace, summed
                    // over selected volumes.
                    SizeToBackup += item.VolumeSize - item.FreeSpace;
                }
            }
            chkBackupAll.IsChecked = Checked;
            if (Selection == "")
            {
                // btnNext_Click compares against this exact text to block leaving the drive page
                // with nothing selected.
                lbSelectedSources.Text = "Nothing";
            }
            else
            {
                Selection = Selection.Trim().TrimEnd(',');
                lbSelectedSources.Text = Selection;
            }
            lbBackupSize.Text = String.Format("{0} (estimated)", Formatter.FormatSize(SizeToBackup));
        }

        #endregion

        #region Navigators

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Each case shows the previous page for iWizardPage. The shared decrement after the
            // switch then moves the index.
            switch (iWizardPage)
            {
                case 1:
                    this.currentPage = PageSelectDrives;
                    this.DoBackAnimation(PageSelectExcludeFiles, PageSelectDrives);
                    btnBack.Visibility = Visibility.Collapsed;
                    btnNext.Visibility = Visibility.Visible;
                    break;
                case 2:
                    this.currentPage = PageSelectExcludeFiles;
                    this.DoBackAnimation(PageSelectExcludeFolders, PageSelectExcludeFiles);
                    break;
                case 3:
                    this.currentPage = PageSelectExcludeFolders;
                    this.DoBackAnimation(PageBackupSchedule, PageSelectExcludeFolders);
                    break;
                case 4:
                    this.currentPage = PageBackupSchedule;
                    this.DoBackAnimation(PageScheduleOptions, PageBackupSchedule);
                    break;
                case 5:
                    if (chkEnableAutoBackup.IsChecked.Value)
                    {
                        this.currentPage = PageScheduleOptions;
                        this.DoBackAnimation(PageDiskSpeed, PageScheduleOptions);
                    }
                    else
                    {
                        this.currentPage = PageBackupSchedule;
                        this.DoBackAnimation(PageDiskSpeed, PageBackupSchedule);
                        // Set to 4 so the decrement below lands on 3, which skips
                        // PageScheduleOptions on the way back.
                        iWizardPage = 4;
                    }
                    break;
                case 6:
                    this.currentPage = PageDiskSpeed;
                    this.DoBackAnimation(PageUploadSpeeds, PageDiskSpeed);
                    break;
                case 7:
                    this.currentPage = PageUploadSpeeds;
                    this.DoBackAnimation(PageEmailNotifs, PageUploadSpeeds);
                    break;
            }
            // Page 0 has no back button, so the index can't go below zero from here.
            iWizardPage--;
        }
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Each case moves forward one page, and the increment after the switch keeps
            // iWizardPage in step. Case 7 saves instead, which takes the index to 8 while every
            // navigation button is hidden.
            switch (iWizardPage)
            {
                case 0:
                    if (lbSelectedSources.Text == "Nothing")
                    {
                        ShowError("You have selected nothing to backup.\t\nPlease select at least one drive.");
                        return;
                    }
                    this.currentPage = PageSelectExcludeFiles;
                    this.DoAnimation(PageSelectExcludeFiles, PageSelectDrives);
                    btnBack.Visibility = Visibility.Visible;
                    break;
                case 1:
                    this.currentPage = PageSelectExcludeFolders;
                    this.DoAnimation(PageSelectExcludeFolders, PageSelectExcludeFiles);
                    break;
                case 2:
                    this.currentPage = PageBackupSchedule;
                    this.DoAnimation(PageBackupSchedule, PageSelectExcludeFolders);
                    break;
                case 3:
                    if (chkEnableAutoBackup.IsChecked.Value)
                    {
                        this.currentPage = PageScheduleOptions;
                        this.DoAnimation(PageScheduleOptions, PageBackupSchedule);
                    }
                    else
                    {
                        this.currentPage = PageDiskSpeed;
                        this.DoAnimation(PageDiskSpeed, PageBackupSchedule);
                        // Skips PageScheduleOptions when auto backup is off; the ++ below then
                        // lands on 5 (disk speed).
                        iWizardPage = 4;
                    }
                    break;
                case 4:
                    this.currentPage = PageDiskSpeed;
                    this.DoAnimation(PageDiskSpeed, PageScheduleOptions);
                    break;
                case 5:
                    this.currentPage = PageUploadSpeeds;
                    this.DoAnimation(PageUploadSpeeds, PageDiskSpeed);
                    break;
                case 6:
                    this.currentPage = PageEmailNotifs;
                    this.DoAnimation(PageEmailNotifs, PageUploadSpeeds);
                    break;
                case 7:
                    SaveSettings();
                    break;
            }
            iWizardPage++;
        }
        private void SaveSettings()
        {
            lbFinalStatus.Text = "Saving your settings, please wait ...";
            btnDone.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Collapsed;
            btnBack.Visibility = Visibility.Collapsed;
            btnCancel.Visibility = Visibility.Collapsed;

            if (currentPage != null)
            {
                Storyboard sb = (Storyboard)this.FindResource("ThankyouStoryBoard");
                this.DoAnimation(PageThankyou, currentPage);
                sb.Begin();
            }
            settings.BackupFullSystem = chkBackupAll.IsChecked.Value;
            settings.UseTpp = chkEnableHighSpeed.IsChecked.Value;
            settings.EnableAutoBackup = chkEnableAutoBackup.IsChecked.Value;
            settings.RunAsSoonAsPossible = chkRunSooner.IsChecked.Value;
            settings.EnableEmailAlerts = chkEnableEmail.IsChecked.Value;
            settings.EnableBackupTimeout = chkEnableBackupTimeout.IsChecked.Value;
            // Stores the list index, not the value shown in the list.
            settings.BackupTimeoutValue = combBackupTimeout.SelectedIndex;
            // Flat out gives 3, fast 2, medium 1, and any other choice 0.
            settings.DriveReadSpeed = radFlatout.IsChecked.Value ? 3 : (radFast.IsChecked.Value ? 2 : (radMedium.IsChecked.Value ? 1 : 0));

            int year = combYear.SelectedIndex + 2015;
            int month = combMonth.SelectedIndex + 1;
            // The day is clamped to the month's length. Day index 30 (31) in a 30-day month gives
            // the 30th.
            int day = Math.Min(combDay.SelectedIndex + 1, DateTime.DaysInMonth(year, month));
            DateTime dt = new DateTime(year, month, day, 0,0,0, DateTimeKind.Local);
            // Hour indexes 0 to 10 stand for 1 to 11 o'clock. Index 11 (12 o'clock) adds nothing,
            // so 12 AM is midnight and 12 PM is noon. Example: index 8 gives 9, the PM entry adds
            // 12 for 21:00, and minutes index 2 adds 30, giving 21:30.
            if (combHour.SelectedIndex < 11) dt = dt.AddHours(combHour.SelectedIndex + 1);
            if (combAmPm.SelectedIndex > 0) dt = dt.AddHours(12);
            // Minute entries are quarter hours: 0, 15, 30 and 45.
            dt = dt.AddMinutes(combMinutes.SelectedIndex * 15);

            settings.NextBackupStartTime = Utilities.MakeTime(dt);
            settings.PeakTppSpeed = (int)slidPeakSpeed.Value;
            settings.NightTppSpeed = (int)slidNightSpeed.Value;

            settings.AutoBackupRepeateNumber = combRepeatNum.SelectedIndex;
            settings.AutoBackupRepeateUnit = combRepeatUnit.SelectedIndex;

            // Control values are all read above on the UI thread. The worker only touches
            // settings, the clients and the Dispatcher.
            new Thread(() =>
            {
                App CurrApp = (App)App.Current;

                using (var IpcClient = new Telmetra.Data.IPC.Client())
                {
                    IpcClient.Connect();
                    try
                    {
                        // An exception from the IPC save is caught, so the web API save below
                        // still runs.
                        IpcClient.Control.SaveSettings(settings);
                    }
                    catch (System.Exception)
                    {
                    }

                }

                // Uses the application's AuthToken, which must already be set on App.
                var BwClient = new BwMachineClient(CurrApp.AuthToken);
                BwClient.SaveSettings(settings);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Update Final Status Message
                    lbFinalStatus.Text = "Thank you";
                    btnDone.Visibility = Visibility.Visible;
                }));

            }).Start();
        }

        #endregion

        #region Exclusion Pages Event Handlers
        /// <summary>
        /// Normalizes the entry to a "*.ext" pattern: "txt", ".txt", "*txt" and "*.txt" all become
        /// "*.txt". An existing pattern isn't added twice, and empty input only refocuses the box.
        /// </summary>
        private void btnAddFile_Click(object sender, RoutedEventArgs e)
        {
            var filetype = txtExcludeFile.Text;
            if (string.IsNullOrEmpty(filetype))
            {
                txtExcludeFile.Focus();
                return;
            }
            // Clean the input string
            txtExcludeFile.Text = "";
            if (!filetype.StartsWith("*."))
            {
                if (filetype.StartsWith("."))
                {
                    filetype = "*" + filetype;
                }
                else if (filetype.StartsWith("*"))
                {
                    filetype = string.Format("*.{0}", filetype.Substring(1));
                }
                else
                {
                    filetype = string.Format("*.{0}", filetype);
                }
            }
            if (!settings.ExcludeFileTypes.Contains(filetype))
            {
                settings.ExcludeFileTypes.Add(filetype);
            }
            txtExcludeFile.Focus();
        }
        private void txtExcludeFile_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Runs the add at SystemIdle priority, after pending input and rendering work.
                // Passing null sender and args is fine because btnAddFile_Click uses neither.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(()=>{
                    btnAddFile_Click(null, null);
                }));
            }
        }
        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Duplicates are found by exact string comparison of the selected path.
                if (!settings.ExcludeFolders.Contains(folderDialog.SelectedPath))
                {
                    settings.ExcludeFolders.Add(folderDialog.SelectedPath);
                }
            }
        }
        private void btnRemoveExcludeFile_Click(object sender, RoutedEventArgs e)
        {
           // Each remove button's Tag carries the string it removes from the bound collection.
           var filetype = (string)((Button)sender).Tag;
            settings.ExcludeFileTypes.Remove(filetype);
        }
        private void btnRemoveExcludeFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = (string)((Button)sender).Tag;
            settings.ExcludeFolders.Remove(folder);
        }
        #endregion

        #region Schedule Pages Event Handlers
        private void chkEnableAutoBackup_Checked(object sender, RoutedEventArgs e)
        {
            // The check skips the update while gridSchedule is still null. An indeterminate (null)
            // check state disables the schedule grid.
            if (gridSchedule != null)
            {
                gridSchedule.IsEnabled = (chkEnableAutoBackup.IsChecked.HasValue) ? chkEnableAutoBackup.IsChecked.Value : false;
            }
        }
        #endregion

        #region Common Methods & Events

        private void ShowError(string mes)
        {
            MessageBox.Show(mes, "Telmetra", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            // The main window is shown before this one closes.
            var mainwnd = new MainWindow();
            mainwnd.Show();
            mainwnd.Activate();
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure to cancel the wizard?\t", "Telmetra", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.No)
            {
                return;
            }

            // Cancelling after confirmation still runs SaveSettings with whatever the controls
            // hold. If Get Started never ran, currentPage is null and the thank-you animation is
            // skipped.
            SaveSettings();
        }
        #endregion
    }
}
