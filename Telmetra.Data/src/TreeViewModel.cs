/*
 * Models a checkable tree of disks and volumes for a WPF tree view, with three-state check boxes.
 * Setting a node's check value pushes it down to every descendant. Each change then asks the
 * parent to recompute its own state from its children. Every change raises PropertyChanged for
 * IsChecked so bound controls refresh. The caller must link Parent and Children for this
 * propagation to work.
 */
using Telmetra.Data.Api;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Telmetra.Data
{
    public class TreeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A node shows its disk when disk is set, and its volume otherwise.
        /// </summary>
        public Disk disk;
        public Volume volume;

        public BasicDisk systemDisk;

        public object Tag;

        public TreeViewModel()
        {
            Children = new List<TreeViewModel>();
            this._isChecked = false;
        }

        public List<TreeViewModel> Children { get; set; }

        public TreeViewModel Parent { get; set; }

        /// <summary>
        /// When disk is null, volume must be set, or reading Label throws.
        /// </summary>
        public string Label
        {
            get
            {
                if (disk != null)
                {
                    return disk.Name;
                }

                return volume.Label;
            }
        }

        #region isChecked property

        private bool? _isChecked;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        public Visibility Visible
        {
            get
            {
                if(volume == null)
                {
                    return Visibility.Visible;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The equality check ends the recursion, because a node that already holds the value
        /// passes nothing on. A null (mixed) value is never pushed to children. Children get
        /// updateParent false, so this node recomputes its parent once instead of each child doing
        /// it.
        /// </summary>
        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == _isChecked)
            {
                return;
            }

            _isChecked = value;
            if (updateChildren && _isChecked.HasValue)
            {
                Children.ForEach(c => c.SetIsChecked(_isChecked, true, false));
            }

            if (updateParent && Parent != null)
            {
                Parent.VerifyCheckState();
            }

            this.OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Yields the children's shared value, or null if any child differs. Example: true, true,
        /// false give null, while all true give true; a node with no children gets null. It calls
        /// SetIsChecked with updateChildren false so the children stay as they are, while the check
        /// still climbs upward.
        /// </summary>
        private void VerifyCheckState()
        {
            bool? state = null;
            for (int i = 0; i < Children.Count; ++i)
            {
                bool? current = Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }

            this.SetIsChecked(state, false, true);
        }

        #endregion isChecked property

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns false and raises no event when the value is unchanged; otherwise it stores the
        /// value and notifies.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }

        #endregion INotifyPropertyChanged Members
    }
}
