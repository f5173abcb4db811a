using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Telmetra.Lib;
using Telmetra.Data.IPC;

namespace Telmetra.UI
{
    /// <summary>
    /// Interaction logic for SplashCtrl.xaml
    /// </summary>
    public partial class SplashCtrl : UserControl
    {
        public SplashCtrl()
        {
            InitializeComponent();

            lbVersion.Text = Utilities.GetApplicationVersion();
            lbCopyrights.Text = String.Format("Copyrights © {0}, Telmetra", DateTime.Now.Year);            
        }

        public void SlideAndFade()
        {
            Storyboard b = (Storyboard)this.FindResource("SlideRightAndFade");
            b.Completed += new EventHandler(Slide_Completed);
            b.Begin();
        }

        private void Slide_Completed(object sender, EventArgs e)
        {
            // Collapsed rather than Hidden, so the control also stops taking up layout space.
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

    }
}
