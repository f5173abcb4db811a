using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Telmetra.Data;

namespace Telmetra.UI
{
    /// <summary>
    /// The notices panel of MainWindow: the window's notifications in sync.db, newest first. The
    /// user deletes one or all of them.
    /// </summary>
    public partial class NotificationCtrl : UserControl
    {
        /// <summary>
        /// MainWindow calls LoadNotifications on every 250 ms tick; unforced, the list is read
        /// again after this many seconds.
        /// </summary>
        const double ReloadSeconds = 10;

        /// <summary>
        /// The notices shown; MainWindow's badge shows their count.
        /// </summary>
        public ObservableCollection<Notification> notifications;

        private DateTime m_LastLoadTime = DateTime.MinValue;

        public NotificationCtrl()
        {
            InitializeComponent();

            notifications = new ObservableCollection<Notification>();
            lstNotices.ItemsSource = notifications;
        }

        /// <summary>
        /// Reads the notices from sync.db when forced (the engine state changed) or when the last
        /// read is older than ReloadSeconds.
        /// </summary>
        public void LoadNotifications(bool force)
        {
            if (!force && (DateTime.Now - m_LastLoadTime).TotalSeconds < ReloadSeconds)
                return;

            m_LastLoadTime = DateTime.Now;

            App app = (App)Application.Current;
            notifications = app.m_SyncDb.GetUINotifications();
            lstNotices.ItemsSource = notifications;
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var notif = (Notification)((Button)sender).Tag;

            App app = (App)Application.Current;
            app.m_SyncDb.DeleteNotification(notif.Id);
            notifications.Remove(notif);
            // MainWindow hides the Notices button with the last notice, so the panel closes too.
            if (notifications.Count == 0)
                Visibility = Visibility.Collapsed;
        }

        private void btnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            App app = (App)Application.Current;
            app.m_SyncDb.DeleteAllNotifications(false);
            notifications.Clear();
            Visibility = Visibility.Collapsed;
        }
    }
}
