using System;
using System.Windows;
using System.Windows.Controls;

namespace Telmetra.UI {
    /// <summary>
    /// Interaction logic for ProgressStrip.xaml
    /// </summary>
    public partial class ProgressStrip : UserControl {
        private double _progress;
        public ProgressStrip() {
            InitializeComponent();
            _progress = 0.0;
            DoProgress();
        }

        public double Progress {
            get => _progress;
            set {
                _progress = value;
                DoProgress();
            }
        }

        public void DoProgress() {
            // Zero collapses both strips instead of drawing the 12-unit minimum.
            if (_progress == 0) {
                gridMiddle.Width = 0;
                gridTop.Width = 0;
                return;
            }
            // The laid-out width: Width is not set by the pages (NaN). At least 12, so that the
            // strips' widths stay positive before the first layout.
            double w = Math.Max(ActualWidth, 12);
            // Maps Progress 0–100 onto 12 to Width-1. For example, Width 111 and Progress 50 give
            // 62. The middle strip is always 10 wider than the top strip.
            double newW = ((w - 11) * _progress / 100) + 12;
            if (newW > w - 1) { newW = w - 1; }
            gridMiddle.Width = newW + 10;
            gridTop.Width = newW;
        }
    }
}
