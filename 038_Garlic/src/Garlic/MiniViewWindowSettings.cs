using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garlic
{
    /// <summary>
    /// What a mini window keeps of its look; it is saved with the window.
    /// </summary>
    public class MiniViewWindowSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _WindowStaysOnTop;

        public bool WindowStaysOnTop
        {
            get { return _WindowStaysOnTop; }
            set
            {
                if (_WindowStaysOnTop == value) return;
                _WindowStaysOnTop = value;
                OnPropertyChanged();
            }
        }
    }
}
