using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// A tab that shows several devices side by side, each through its own lean locator. The tab
    /// owns the locators: removing a device or disposing the tab disposes them.
    /// </summary>
    public class MultipleDevicesViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private IShowDialogExtended ShowDialogProvider { get; }

        public ObservableCollection<LeanLocator> Locators { get; } = new ObservableCollection<LeanLocator>();

        /// <summary>
        /// Shown in the tab's header, for example "3 devices".
        /// </summary>
        public string Title => Locators.Count == 1 ? "1 device" : Locators.Count + " devices";

        public MultipleDevicesViewModel(IShowDialogExtended showDialogProvider)
        {
            ShowDialogProvider = showDialogProvider;
            Locators.CollectionChanged += (s, e) => OnPropertyChanged(nameof(Title));
            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// Adds a device that is not connected yet; it is chosen in its own connection view.
        /// </summary>
        [PostSharpCommand]
        public ICommand AddDeviceCommand { get; private set; }

        public void AddDevice()
        {
            Locators.Add(TabManager.InitializeLeanControlDevice());
        }

        [PostSharpCommand]
        public ICommand RemoveDeviceCommand { get; private set; }

        public async void RemoveDeviceAsync(object locator)
        {
            var toRemove = locator as LeanLocator;
            if (toRemove == null || !Locators.Contains(toRemove))
                return;
            if (!await ShowDialogProvider.AskForConfirmationAsync("Remove device " + toRemove.ServicesProvider.SerialNumber + " from this tab?"))
                return;
            Locators.Remove(toRemove);
            toRemove.Dispose();
        }

        public void Dispose()
        {
            var locators = Locators.ToList();
            Locators.Clear();
            locators.ForEach(x => x.Dispose());
        }
    }
}
