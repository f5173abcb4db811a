/*
 * Shows a splash window while a worker thread starts the background service, connects over IPC,
 * opens the settings database, launches the tray program, totals fixed-drive capacity and waits
 * for license data. The worker reports progress and its outcome only through UpdateUI and
 * Finished, which queue work onto the window's dispatcher, so label changes and StartUI itself run
 * on the UI thread. Results are stored on the App object (IpcChannel, AuthToken, m_SyncDb,
 * TotalStorageFound), and StartUI reads the license and database from there only after the worker
 * reports success. StartUI then stops on a missing or expired license, warns about trial expiry,
 * and opens either the main window or the settings wizard before closing the splash.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telmetra.Lib;
using Telmetra.Data.IPC;

namespace Telmetra.UI
{
    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        public Splash()
        {
            InitializeComponent();

            lbVersion.Text = Utilities.GetApplicationVersion();
            lbCopyrights.Text = String.Format("Copyrights © {0}, Telmetra", DateTime.Now.Year);
        }

        /// <summary>
        /// Starting the worker here means the splash is already on screen while the slow startup
        /// steps run off the UI thread.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lbStatus.Text = "Initializing ...";
            System.Threading.Thread bg = new System.Threading.Thread(() => DoStartup());
            bg.Start();
        }

        /// <summary>
        /// Callable from the worker thread: BeginInvoke queues the label change on the UI thread
        /// and returns without waiting for it.
        /// </summary>
        private void UpdateUI(string mes)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lbStatus.Text = mes;
            }));
        }

        /// <summary>
        /// Hands the worker's outcome to StartUI on the UI thread; every path in DoStartup calls
        /// this once and then returns.
        /// </summary>
        private void Finished(bool bSuccess, string errmes)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StartUI(bSuccess, errmes);
            }));
        }


        /// <summary>
        /// start mainwindow and close this
        /// </summary>
        private void StartUI(bool bSuccess, string errmes)
        {
            // On failure IpcChannel may not have been set in this run, so this check must come
            // before any license access.
            if (!bSuccess)
            {
                ShowError(errmes);
                Close();
                return;
            }

            // lets not start UI unless we have sufficient information
            App app = (App)Application.Current;
            if (!app.IpcChannel.License.Present)
            {
                ShowError("Unable to start Telmetra UI\nError: License not present\nPlease try again after few seconds");
                Close();
                return;
            }

            // The expiry text has three forms: parsed as a date and shown in local time, shown raw
            // if it does not parse, or reported as unknown when it is null or empty.
            if (!app.IpcChannel.License.Valid)
            {
                DateTimeOffset remoteTime;
                bool bParse = DateTimeOffset.TryParse(app.IpcChannel.License.ExpiryDate, out remoteTime);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Unable to start Telmetra UI");
                sb.Append("Error: License Expired ");
                if (bParse)
                {
                    sb.AppendFormat("(on {0})", remoteTime.ToLocalTime());
                }
                else if (!string.IsNullOrEmpty(app.IpcChannel.License.ExpiryDate))
                {
                    sb.AppendFormat("(on {0})", app.IpcChannel.License.ExpiryDate);
                }
                else
                {
                    sb.AppendFormat("(at unknown time)", app.IpcChannel.License.ExpiryDate);
                }
                sb.AppendLine();
                sb.AppendLine("Please renew your Telmetra license and try again.");

                ShowError(sb.ToString());
                Close();
                return;
            }

            if (app.IpcChannel.License.Trial)
            {
                DateTimeOffset remoteTime;
                bool bParse = DateTimeOffset.TryParse(app.IpcChannel.License.ExpiryDate, out remoteTime);
                string mes = String.Format("Your Telmetra trial will expire on {0}", remoteTime.ToLocalTime());
                MessageBox.Show(this, mes, "Telmetra", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // An exception while opening the next window is shown in full, including its stack
            // trace, and the splash still closes afterwards.
            try
            {
                // The year of SettingsTime picks the next window: for example 2015 opens
                // MainWindow, while 2014 or any earlier year opens the settings wizard seeded with
                // the settings stored in the database.
                if (Data.Settings.SettingsTime.Year > 2014)
                {
                    MainWindow mainWnd = new MainWindow();
                    mainWnd.Show();
                    mainWnd.Activate();
                }
                else
                {
                    Data.ClientSettings cs = app.m_SyncDb.GetSettings();
                    SettingsWizard sw = new SettingsWizard(cs);
                    sw.Show();
                    sw.Activate();
                }
            }
            catch (Exception exp)
            {
                string mes = string.Format("{0}", exp);
                MessageBox.Show(this, mes, "Telmetra", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Close();
        }

        /// <summary>
        /// Queues the message box instead of showing it at once, so callers go straight on to
        /// Close.
        /// </summary>
        private void ShowError(string mes)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(this, mes, "Telmetra", MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// Launches imtray.exe from the folder of the entry assembly; any failure is swallowed, so
        /// a missing tray program does not stop startup.
        /// </summary>
        private void StartTrayApp()
        {
            try
            {
                // try start tray app
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\imtray.exe ";

                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(path);

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception)
            {
            }
        }

        private void DoStartup()
        {
            App app = (App)App.Current;

            // ensure services are running
            int iRetry = 0;
            // Each pass makes one start attempt and waits 2 s; after five attempts, the sixth
            // check that still finds the service down gives up. A false return from StartService
            // ends startup at once.
            while (!app.IsServiceRunning())
            {
                iRetry++;
                if (iRetry > 5)
                {
                    Finished(false, "Failed to start Telmetra Service");
                    return;
                }
                UpdateUI("Starting Telmetra Services ...");
                if (!app.StartService())
                {
                    Finished(false, "Failed to start Telmetra Service");
                    return;
                }
                System.Threading.Thread.Sleep(2000);
            }

            UpdateUI("Connecting to Telmetra Services ...");
            // The channel is stored on App before Initialize so StartUI can later read License
            // from it; any nonzero result from Initialize is treated as a failed connection.
            app.IpcChannel = new Telmetra.Lib.IpcChannel(false);
            if (app.IpcChannel.Initialize() != 0)
            {
                UpdateUI("Connecting to Telmetra Service ... Failed");
                string mes = "Failed to connect to Telmetra Service\t\n"
                    + "Please check that Telmetra service is running\t\n"
                    + "\n"
                    + "If you continue facing this problem, contact Telmetra support.";
                Finished(false, mes);
                return;
            }

            // Failures while connecting, fetching the token or opening the database all land in
            // the catch below and are reported through Finished.
            try
            {
                // The client is only needed to fetch the auth token and is disposed as soon as the
                // using block ends.
                using (var cli = new Data.IPC.Client())
                {
                    cli.Connect();
                    app.AuthToken = cli.Control.GetAuthToken();
                }
                UpdateUI("Connecting to Telmetra Services ... Connected");

                System.Threading.Thread.Sleep(200); // to avoid looping activities of hidden window creations

                UpdateUI("Loading configurations ...");
                app.m_SyncDb = new Data.SyncDb();
                app.m_SyncDb.OpenDb();
            }
            catch (Exception exp)
            {
                // The format calls the exception's ToString, as StartUI does.
                Finished(false, string.Format("{0}", exp));
                return;
            }

            StartTrayApp();

            UpdateUI("Loading system drive information ...");
            // Sums the capacity of fixed drives that are ready; for example fixed drives of 500 GB
            // and 1 TB plus a removable drive give 1.5 TB, since removable and not-ready drives
            // are skipped.
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            {
                Int64 iTotalStorageFound = 0;
                foreach (DriveInfo d in allDrives)
                {
                    UpdateUI(string.Format("Loading system drive information ... Checking drive {0}", d.Name));
                    if (d.DriveType == DriveType.Fixed && d.IsReady == true)
                    {
                        iTotalStorageFound += d.TotalSize;
                    }
                }
                app.TotalStorageFound = iTotalStorageFound;

                UpdateUI("Validating license ...");
                iRetry = 0;
                // Polls the channel's license once a second and gives up after the 21st sleep, so
                // the wait lasts about 21 s at most.
                while (!app.IpcChannel.License.Present)
                {
                    System.Threading.Thread.Sleep(1000);
                    iRetry++;
                    if (iRetry > 20)
                    {
                        UpdateUI("Validating license ... failed");
                        Finished(false, "Unable to validate license");
                        return;
                    }
                };
                UpdateUI("Validating license ... success");

                // The message is empty because StartUI shows none on success; it then runs the
                // license checks itself.
                Finished(true, "");
                return;
            }
        }
    }
}
