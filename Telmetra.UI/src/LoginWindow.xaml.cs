using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Telmetra.Data.WebApi;

namespace Telmetra.UI
{
    /// <summary>
    /// Registers an unregistered machine: App opens it (elevated) when the registry lacks the
    /// machine's identity. The user's login and the machine's details go to the auth server; the
    /// identity it issues is stored through App's registry setters, then the splash starts as on
    /// a registered machine.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private async void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            string login = txtLogin.Text.Trim();
            if (string.IsNullOrEmpty(login))
            {
                lbStatus.Text = "Please enter your login.";
                txtLogin.Focus();
                return;
            }

            btnRegister.IsEnabled = false;
            lbStatus.Text = "Registering this computer, please wait ...";

            // PrepareRegInfo queries WMI, so it runs off the UI thread; it throws on failure.
            // RegisterMachine never throws: a failure comes back as an error response.
            MachineRegistrationResp resp;
            try
            {
                MachineRegistrationReq req = await Task.Run(() => Helpers.PrepareRegInfo());
                resp = await AuthmClient.RegisterMachine(req);
            }
            catch (Exception exp)
            {
                resp = new MachineRegistrationResp { Status = "Error", ErrorMessage = exp.Message };
            }

            if (resp == null || resp.Status != "Ok")
            {
                lbStatus.Text = string.Format("Registration failed: {0}", resp == null ? "no answer" : resp.ErrorMessage);
                btnRegister.IsEnabled = true;
                return;
            }

            try
            {
                App app = (App)Application.Current;
                app.UserName = login;
                app.MachineId = resp.MachineId;
                app.MachineToken = resp.MachineToken;
                app.SessionKey = resp.SessionKey;
                app.SessionKey2 = resp.SessionKey2;
            }
            catch (Exception exp)
            {
                lbStatus.Text = string.Format("Could not store the registration: {0}", exp.Message);
                btnRegister.IsEnabled = true;
                return;
            }

            // The splash is shown before this window closes, so the application keeps a window.
            var splash = new Splash();
            splash.Show();
            splash.Activate();
            Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
