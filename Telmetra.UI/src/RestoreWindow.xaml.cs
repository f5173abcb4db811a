/*
 * Lets the user browse a backup's folder tree, tick files in a grid and choose where to restore
 * them, then reports each action to the host through three events and closes. The host calls
 * DoInit first with the root PathItem and the full set of rows. Every handler that counts or
 * filters rows reads that shared collection. Picking a tree node filters the grid to that folder's
 * rows, and double-clicking a folder row moves the tree selection into that folder. The host must
 * subscribe to all three events before the buttons are used, since they are invoked directly.
 */
using Telmetra.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = global::System.Windows.Forms;

namespace Telmetra.UI {
    /// <summary>
    /// One stored version of a file, giving its size and its last-write time as display values.
    /// </summary>
    public class FileVersion {
        public long Id { get; set; }
        public long Size { get; set; }
        public string FileSize { get => Formatter.FormatSize(Size); }
        public long LastTime { get; set; }
        /// <summary>
        /// LastTime is a Windows file time (100 ns ticks since 1601 UTC), which FromFileTime turns
        /// into local time.
        /// </summary>
        public DateTime FileLastTime { get => DateTime.FromFileTime(LastTime); }
    }

    /// <summary>
    /// A grid row for one file or folder. Selected and SelectedVersion raise change notifications
    /// so that ticks set in code, by double-click or DoInit, show in the grid.
    /// </summary>
    public class RestoreRow : System.ComponentModel.INotifyPropertyChanged {
        public RestoreRow() {
            _Selected = false;
            Versions = new ObservableCollection<FileVersion>();
        }
        public string FileId { get; set; }
        /// <summary>
        /// Notifies on every set, even when the value is unchanged.
        /// </summary>
        public bool Selected {
            get => _Selected;
            set {
                _Selected = value;
                OnPropertyChanged("Selected");
            }
        }
        public EntryType Type { get; set; }
        public string Name { get; set; }
        public long PathId { get; set; }
        public long ChildId { get; set; }
        public FileVersion SelectedVersion {
            get => _SelectedVersion;
            set {
                _SelectedVersion = value;
                OnPropertyChanged("SelectedVersion");
            }
        }
        public ObservableCollection<FileVersion> Versions { get; set; }
        public bool IsFolder => Type == EntryType.Folder;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private bool _Selected;
        private FileVersion _SelectedVersion;
        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Status for one restore step: two message lines, an integer progress value and byte counts.
    /// </summary>
    public class RestoreStateEventArgs {
        public RestoreStateEventArgs(string message1, string message2, long sizeDone, long sizeTotal, int progress) {
            this.Message1 = message1;
            this.Message2 = message2;
            SizeDone = sizeDone;
            TotalSize = sizeTotal;
            this.Progress = progress;
        }
        /// <summary>
        /// For steps with no byte counts, which stay zero.
        /// </summary>
        public RestoreStateEventArgs(string message1, string message2, int progress) {
            this.Message1 = message1;
            this.Message2 = message2;
            SizeDone = 0;
            TotalSize = 0;
            this.Progress = progress;
        }

        public string Message1, Message2;
        public int Progress;
        public long SizeDone;
        public long TotalSize;
    }

    /// <summary>
    /// Interaction logic for RestoreWindow.xaml
    /// </summary>
    public partial class RestoreWindow : Window {
        /// <summary>
        /// Holds only the root, so the TreeView's ItemsSource has a collection to bind to.
        /// </summary>
        private List<Data.PathItem> _Folders;
        /// <summary>
        /// Container of the last selected tree node, set by tvFoldersItem_Selected. The
        /// double-click handler expands it and looks up its child containers.
        /// </summary>
        private TreeViewItem currentSelectedItem;
        /// <summary>
        /// The rows of every folder, shared with the host. The grid only ever shows filtered copies
        /// of this collection.
        /// </summary>
        private ObservableCollection<RestoreRow> m_RestoreRows;
        public RestoreWindow() {
            InitializeComponent();
            // The destination panel stays hidden until btnRestoreSelected_Click finds at least one
            // tick.
            borRestDest.Visibility = Visibility.Hidden;
        }

        #region Events
        public event RestEventDelegate RefreshRestoreData;
        public event RestEventDelegate RunRestore;
        public event RestEventDelegate WindowClosing;
        #endregion

        /// <summary>
        /// The restore button starts disabled and is enabled by dgFiles_TargetUpdated once a tick
        /// exists.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            dgFiles.CanUserAddRows = false;
            dgFiles.CanUserDeleteRows = false;
            tbRestDest.Text = "";
            radRestOrig.IsChecked = true;
            radRestSel.IsChecked = false;
            btnRestoreSelected.IsEnabled = false;
        }
        /// <summary>
        /// DragMove throws unless the left button is down, hence the check.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Path "." binds the tree to the list object itself. Clearing all ticks here means
        /// selections left from an earlier use of the same rows never reach a restore.
        /// </summary>
        public void DoInit(Data.PathItem rootItem, ObservableCollection<RestoreRow> restoreRows) {
            _Folders = new List<Data.PathItem>();
            _Folders.Add(rootItem);
            m_RestoreRows = restoreRows;
            Binding b = new Binding();
            b.Source = Folders;
            b.Mode = BindingMode.TwoWay;
            b.Path = new PropertyPath(".");
            tvFolders.SetBinding(TreeView.ItemsSourceProperty, b);
            tvFolders.Focus();
            m_RestoreRows.AsParallel().ForAll(x => x.Selected = false);
        }

        private IEnumerable<Data.PathItem> Folders => _Folders;

        private void btnMaximize_Click(object sender, RoutedEventArgs e) {
            btnNormalSize.Visibility = Visibility.Visible;
            btnMaximize.Visibility = Visibility.Hidden;
            WindowState = WindowState.Maximized;
        }

        private void btnNormalSize_Click(object sender, RoutedEventArgs e) {
            btnNormalSize.Visibility = Visibility.Hidden;
            btnMaximize.Visibility = Visibility.Visible;
            WindowState = WindowState.Normal;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            WindowClosing("");
            Close();
        }

        /// <summary>
        /// Items with PathId -1 leave the grid showing the previous folder's rows.
        /// </summary>
        private void tvFolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            Data.PathItem itm = (Data.PathItem)e.NewValue;
            if (itm.PathId == -1) { return; }
            var filt = m_RestoreRows.Where(x => x.PathId == itm.PathId);
            // Each folder change builds a new collection, but the rows are the same objects as in
            // m_RestoreRows. Ticks therefore survive switching folders and still count toward a
            // restore.
            ObservableCollection<RestoreRow> newView = new ObservableCollection<RestoreRow>(filt);
            dgFiles.ItemsSource = newView;
        }

        /// <summary>
        /// OriginalSource is the TreeViewItem that became selected, not the TreeView.
        /// </summary>
        private void tvFoldersItem_Selected(object sender, RoutedEventArgs e) {
            TreeViewItem trvItemClicked = (TreeViewItem)e.OriginalSource;
            currentSelectedItem = trvItemClicked;
        }

        /// <summary>
        /// Acts on the grid's first selected row, not on the row under the cursor; the hit test
        /// only confirms the click landed on the grid. File rows toggle their tick. Folder rows
        /// move the tree selection to the matching child node.
        /// </summary>
        private async void dgFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                Point mousePos = e.GetPosition(dgFiles);
                var hitTestResult = VisualTreeHelper.HitTest(dgFiles, mousePos);
                if (hitTestResult != null) {
                    RestoreRow aRow = null;
                    if (dgFiles.SelectedItems != null) {
                        if (dgFiles.SelectedItems.Count>0) {
                            aRow = (RestoreRow)dgFiles.SelectedItems[0];
                        }
                    }
                    if (aRow != null) {
                        if (aRow.Type == EntryType.File) {
                            aRow.Selected = !aRow.Selected;
                            return; 
                        }
                        if (currentSelectedItem != null) {
                            string folName = aRow.Name;
                            TreeViewItem trvFoundItem = null;
                            // Child containers do not exist until the node is expanded and laid
                            // out. The 300 ms wait gives the ItemContainerGenerator time to create
                            // them; before that, ContainerFromItem returns null and nothing
                            // happens.
                            if (!currentSelectedItem.IsExpanded) {
                                currentSelectedItem.IsExpanded = true;
                                await Task.Delay(300);
                            }
                            // Matches the row name against the children's DisplayLabel. With
                            // duplicate labels the first child wins.
                            Data.PathItem nextToBeExpanded = ((Data.PathItem)tvFolders.SelectedItem).Children.Where(x => x.DisplayLabel == folName).FirstOrDefault();
                            if (nextToBeExpanded != null) {
                                trvFoundItem = (TreeViewItem)currentSelectedItem.ItemContainerGenerator.ContainerFromItem(nextToBeExpanded);
                                if (trvFoundItem != null) {
                                    DependencyObject obj = trvFoundItem;
                                    // Walks up the visual tree selecting each enclosing
                                    // TreeViewItem; each selection raises SelectedItemChanged and
                                    // refilters the grid.
                                    while (obj != null) {
                                        if (obj is TreeViewItem && (!((TreeViewItem)obj).IsSelected)) {
                                            ((TreeViewItem)obj).IsSelected = true;
                                        }
                                        obj = VisualTreeHelper.GetParent(obj);
                                    }
                                    // Selecting the found node last makes its folder the one the
                                    // grid finally shows.
                                    trvFoundItem.IsExpanded = true;
                                    trvFoundItem.IsSelected = true;
                                    trvFoundItem.BringIntoView();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts ticks across all folders, so the button stays enabled while ticked files sit in a
        /// folder that is not on screen.
        /// </summary>
        private void dgFiles_TargetUpdated(object sender, DataTransferEventArgs e) {
            int selCount = (from x in m_RestoreRows.AsParallel() where x.Selected == true  select x).Count();
            btnRestoreSelected.IsEnabled = (selCount > 0);
        }

        /// <summary>
        /// Counts again on click, so the destination panel opens only when at least one row is
        /// ticked.
        /// </summary>
        private void btnRestoreSelected_Click(object sender, RoutedEventArgs e) {
            int selCount = (from x in m_RestoreRows.AsParallel() where x.Selected == true select x).Count();
            if (selCount == 0) {
                ShowError("No file selected for restore!\nPlease select some files and try again.\t");
                return;
            }
            borRestDest.Visibility = Visibility.Visible;
        }

        private void ShowError(string mes) => MessageBox.Show(mes, "Telmetra", MessageBoxButton.OK, MessageBoxImage.Error);

        /// <summary>
        /// The host reloads the data itself; this window only raises the event and closes.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e) {
            RefreshRestoreData("");
            Close();
        }

        /// <summary>
        /// Reads both radio buttons, so the same logic applies whichever one became checked. The
        /// browse button is enabled only for a chosen folder. Choosing a folder with no path yet
        /// opens the dialog at once.
        /// </summary>
        private void radRestOrig_Checked(object sender, RoutedEventArgs e) {
            btnSelDestPath.IsEnabled = radRestSel.IsChecked.HasValue ? radRestSel.IsChecked.Value : false;
            if (radRestOrig.IsChecked != null && radRestOrig.IsChecked.Value) {
                tbRestDest.Text = "Your files will be restored to original location";
                return;
            }
            if (radRestSel.IsChecked != null && radRestSel.IsChecked.Value) {
                if (String.IsNullOrEmpty(SelectedRestorePath)) {
                    btnSelDestPath_Click(null, null);
                    return;
                }
                tbRestDest.Text = String.Format("Your files will be restored to '{0}'", SelectedRestorePath);
            }
        }

        /// <summary>
        /// Null until a folder is picked, and kept when the user switches back to the original
        /// location.
        /// </summary>
        public string SelectedRestorePath;
        /// <summary>
        /// Cancelling the dialog re-checks the original-location radio, which runs
        /// radRestOrig_Checked again and sets the original-location text.
        /// </summary>
        private void btnSelDestPath_Click(object sender, RoutedEventArgs e) {
            WinForms.FolderBrowserDialog folderDlg = new WinForms.FolderBrowserDialog();
            folderDlg.RootFolder = Environment.SpecialFolder.Desktop;
            if (folderDlg.ShowDialog() == WinForms.DialogResult.OK) {
                SelectedRestorePath = folderDlg.SelectedPath;
                tbRestDest.Text = String.Format("Your files will be restored to '{0}'", SelectedRestorePath);
            } else {
                radRestOrig.IsChecked = true;
            }
        }

        /// <summary>
        /// Only hides the panel; ticks and the chosen path stay.
        /// </summary>
        private void btnRestCancel_Click(object sender, RoutedEventArgs e) {
            borRestDest.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// IsChecked.Value throws if either radio is in the null state; Window_Loaded gives both a
        /// value. RunRestore receives null for the original location or the chosen folder path.
        /// </summary>
        private void btnDoRestore_Click(object sender, RoutedEventArgs e) {
            if (radRestOrig.IsChecked.Value || radRestSel.IsChecked.Value) {
                RunRestore(radRestSel.IsChecked.Value ? SelectedRestorePath : null);
                Close();
            }
        }

    }
}
