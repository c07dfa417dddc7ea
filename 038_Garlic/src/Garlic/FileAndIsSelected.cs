/*
 * Holds a file name paired with a selection flag and raises PropertyChanged only when either value
 * actually changes, so a bound view can track both.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garlic
{
    public class FileAndIsSelected : INotifyPropertyChanged
    {
        #region connected vars

        private string _FileName;
        private bool _IsSelected;

        /// <summary>
        ///     Filename portion only!!! (no directory)
        /// </summary>
        public string FileName
        {
            get => _FileName;
            set
            {
                // The comparison is ordinal, so a change in letter case alone still counts as a
                // change and raises the event.
                if (string.Equals(_FileName, value, StringComparison.Ordinal)) return;
                _FileName = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                if (_IsSelected == value) return;
                _IsSelected = value;
                OnPropertyChanged();
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigning through the properties raises PropertyChanged during construction, but no
        /// handler can be attached yet.
        /// </summary>
        public FileAndIsSelected(string fileName, bool isSelected)
        {
            this.FileName = fileName;
            this.IsSelected = isSelected;
        }
    }
}
