using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Garlic
{
    /// <summary>
    /// A window of device tabs (one device, or several side by side) with the devices, tools, theme
    /// and help menus. The first one opened is the application's main window; closing it saves the
    /// current view for the next start and disposes every tab.
    /// </summary>
    public partial class MainWindow : MetroWindow, IShowDialog
    {
        /// <summary>
        /// The main window last activated: dialogs with no active window and tabs opened from
        /// elsewhere go to it.
        /// </summary>
        public static MainWindow Default { get; private set; }

        /// <summary>
        /// Set once the view has been saved for the exit, so that windows closed by the shutdown do
        /// not save it again without the windows closed before them.
        /// </summary>
        private static bool IsViewSavedForExit;

        private static bool IsAskingToAcceptLicenseAgreement;

        /// <summary>
        /// Tells the windows of one run apart; each saved tab remembers the index of its window.
        /// </summary>
        public int Index { get; set; }

        public ObservableCollection<TabContent> TabContents { get; } = new ObservableCollection<TabContent>();

        public ToolsMenuViewModel ToolsMenu { get; }

        public List<AppThemeMenuData> AppThemes { get; } = ThemeManager.Current.Themes
            .Select(x => new AppThemeMenuData { Name = x.Name, ColorBrush = x.ShowcaseBrush })
            .ToList();

        public MainWindow()
        {
            if (TabManager.UIContext == null)
            {
                TabManager.UIContext = new DispatcherSynchronizationContext(Dispatcher);
            }
            Index = Application.Current.Windows.OfType<MainWindow>().Where(x => x != this).Select(x => x.Index).DefaultIfEmpty(-1).Max() + 1;
            ToolsMenu = new ToolsMenuViewModel(this, this);
            InitializeComponent();
            if (Default == null)
            {
                Default = this;
            }
            Activated += (s, e) => Default = this;
            Loaded += (s, e) => AskToAcceptLicenseAgreementIfNeeded();
            GlobalStuff.Default.PropertyChanged += GlobalStuff_PropertyChanged;
        }

        private void GlobalStuff_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GlobalStuff.HasUnAcceptedLicenseAgreement))
            {
                AskToAcceptLicenseAgreementIfNeeded();
            }
        }

        /// <summary>
        /// The program runs only once its licence agreement is accepted: declining ends it.
        /// </summary>
        private async void AskToAcceptLicenseAgreementIfNeeded()
        {
            if (Default != this || IsAskingToAcceptLicenseAgreement || !GlobalStuff.Default.HasUnAcceptedLicenseAgreement)
                return;
            IsAskingToAcceptLicenseAgreement = true;
            var accepted = await ((IShowDialog)this).AskForConfirmationAsync("License agreement",
                "Garlic is licensed to you under the license agreement supplied with it. Do you accept the license agreement?");
            IsAskingToAcceptLicenseAgreement = false;
            if (accepted)
                GlobalStuff.Default.HasUnAcceptedLicenseAgreement = false;
            else
                Application.Current.Shutdown();
        }

        private void AddTab(TabContent tabContent)
        {
            TabContents.Add(tabContent);
            mainTabControl.SelectedItem = tabContent;
        }

        private void NewDeviceTab_Click(object sender, RoutedEventArgs e)
        {
            AddTab(TabManager.CreateSingleDeviceTab());
        }

        private void NewMultipleDevicesTab_Click(object sender, RoutedEventArgs e)
        {
            AddTab(TabManager.CreateMultipleDevicesTab());
        }

        /// <summary>
        /// Opens a mini window for the device of the selected tab, or an unconnected one when the
        /// tab has no device.
        /// </summary>
        private void NewMiniWindow_Click(object sender, RoutedEventArgs e)
        {
            var serialNumber = (mainTabControl.SelectedItem as TabContentForSingleDevice)?.Locator.ServicesProvider.SerialNumber;
            var window = TabManager.CreateSingleDeviceMiniWindow(serialNumber);
            window.Show();
            window.Activate();
        }

        private void NewWindow_Click(object sender, RoutedEventArgs e)
        {
            var window = new MainWindow();
            window.AddTab(TabManager.CreateSingleDeviceTab());
            window.Show();
            window.Activate();
        }

        private void ShowHelp_Click(object sender, RoutedEventArgs e)
        {
            new HelpView().AcivateAndShowSection(HelpView.HelpSections.About);
        }

        private void ShowInteractionStringsHelp_Click(object sender, RoutedEventArgs e)
        {
            new HelpView().AcivateAndShowSection(HelpView.HelpSections.InteractionStrings);
        }

        private void ShowFeedback_Click(object sender, RoutedEventArgs e)
        {
            new HelpView().AcivateAndShowSection(HelpView.HelpSections.Feedback);
        }

        /// <summary>
        /// Closing the last main window, or the application's, ends the program: the current view
        /// is saved for the next start and every tab is disposed. Any other main window disposes
        /// only its own tabs.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            GlobalStuff.Default.PropertyChanged -= GlobalStuff_PropertyChanged;
            var otherMainWindows = Application.Current.Windows.OfType<MainWindow>().Where(x => x != this).ToList();
            if (!IsViewSavedForExit)
            {
                if (otherMainWindows.Count == 0 || Application.Current.MainWindow == this)
                {
                    IsViewSavedForExit = true;
                    App.SaveCurrentViewAsLast();
                    TabManager.DisposeAll();
                }
                else
                {
                    TabContents.ToList().ForEach(x => x.Dispose());
                }
            }
            if (Default == this)
            {
                Default = otherMainWindows.FirstOrDefault();
            }
        }

        async Task<bool> IShowDialog.AskForConfirmationAsync(string title, string message)
        {
            return await this.ShowMessageAsync(title, message, MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No",
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Negative
            }) == MessageDialogResult.Affirmative;
        }

        async Task IShowDialog.ShowInformationAsync(string title, string message)
        {
            await this.ShowMessageAsync(title, message, MessageDialogStyle.Affirmative, new MetroDialogSettings
            {
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Affirmative
            });
        }

        async Task IShowDialog.ShowErrorAsync(string message)
        {
            await this.ShowMessageAsync("Error..", message, MessageDialogStyle.Affirmative, new MetroDialogSettings
            {
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Affirmative
            });
        }

        async Task<string> IShowDialog.GetUserInputAsync(string title, string message, string defaultText)
        {
            return await this.ShowInputAsync(title, message, new MetroDialogSettings
            {
                AffirmativeButtonText = "OK",
                DefaultText = defaultText,
                NegativeButtonText = "Cancel",
                AnimateHide = false,
                AnimateShow = false
            });
        }
    }
}
