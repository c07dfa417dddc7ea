using Microsoft.Win32;
using PostSharp.Patterns.Xaml;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Utils;

namespace Garlic.Import
{
    /// <summary>
    /// The model of an import window: the user opens a zipped device configuration and picks the
    /// item to import from it.
    /// </summary>
    public class ImportAnythingViewModel : INotifyPropertyChanged
    {
        private ImportAnythingFromZipFileViewModel _ZipFile;
        private string _ErrorMessage = "";
        private bool _Finished;

        public ImportAnythingViewModel()
        {
            PostSharpCommandBinder.BindCommands(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Called once, when the import ends: with the chosen item, or with null when the window
        /// was closed without a choice.
        /// </summary>
        public Action<object> CloseAppCallback { get; set; }

        /// <summary>
        /// Raised once an item was chosen, for the window to close.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// What the opened archive holds; null until one is opened.
        /// </summary>
        public ImportAnythingFromZipFileViewModel ZipFile
        {
            get => _ZipFile;
            private set
            {
                if (ReferenceEquals(_ZipFile, value)) return;
                _ZipFile = value;
                OnPropertyChanged();
            }
        }

        public string ErrorMessage
        {
            get => _ErrorMessage;
            private set
            {
                if (_ErrorMessage == value) return;
                _ErrorMessage = value;
                OnPropertyChanged();
            }
        }

        [Command]
        public ICommand OpenZipFileCommand { get; private set; }

        public void OpenZipFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "zipped Topas4 server conf|*_Configuration.zip",
                Multiselect = false,
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            OpenZipFile(dialog.FileName);
        }

        /// <summary>
        /// An archive that can't be read leaves the previous one open and says why.
        /// </summary>
        public void OpenZipFile(string zipFile)
        {
            try
            {
                var zip = new ImportAnythingFromZipFileViewModel(zipFile, Finish);
                zip.Setup();
                ZipFile = zip;
                ErrorMessage = "";
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                ErrorMessage = "Can't read " + zipFile + ": " + ex.Message;
            }
        }

        public void WindowClosed()
        {
            Finish(null);
        }

        private void Finish(object chosen)
        {
            if (_Finished)
            {
                return;
            }
            _Finished = true;
            CloseAppCallback?.Invoke(chosen);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
