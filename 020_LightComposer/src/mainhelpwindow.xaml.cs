/*
 * Code-behind for a help window with About and Logs tabs. Both constructors load the XAML first,
 * then call constructorCall on a shared static enforcer. If that returns false, the constructor
 * stops before the About text is drawn or a tab is chosen. The About line shows the application
 * name followed by its version and process bitness in half-size text. Closing the window calls
 * closeCall on the same enforcer. The other handlers launch external processes: a mailto link, the
 * website, clicked hyperlinks and Explorer on the logs folder.
 */
using LightComposer.Logging;

using autoUpdater;
using MahApps.Metro.Controls;
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using Utils;

namespace LightComposer
{
    public partial class mainHelpWindow : MetroWindow
    {
        // This enum should be kept in sync with the number of tabs in the XAML
        public enum HelpSections
        {
            About,
            Logs
        }

        /// <summary>
        /// Because this field is static, every instance of the window consults the same enforcer.
        /// </summary>
        private static SingletonWindowEnforcer singletonEnforcer = new SingletonWindowEnforcer();

        string appName = "LightComposer";
        public mainHelpWindow()
        {
            this.InitializeComponent();
            if (!singletonEnforcer.constructorCall(this, true))
            {
                return;
            }
            drawAbout();
        }
        public mainHelpWindow(HelpSections openThisSection)
        {
            this.InitializeComponent();
            if (!singletonEnforcer.constructorCall(this, true))
            {
                return;
            }
            drawAbout();
            // The enum value is used directly as the tab index, for example HelpSections.Logs (1)
            // selects the second tab.
            MainTabControl.SelectedIndex = (int)openThisSection;
        }
        void drawAbout()
        {
            autoUpdaterAttached update = new autoUpdaterAttached(App.Args);
            // Is64BitProcess reports the bitness of this process, not of the OS, so a 32-bit build
            // running on 64-bit Windows shows "32".
            string appText = "version " + update.currentVersion.ToString() + " (" + (Environment.Is64BitProcess ? "64" : "32") + "-bit)";
            infoLineTextBlock.Inlines.Add(
                new Run(appName + " ")
                {
                    FontWeight = System.Windows.FontWeights.SemiBold,
                });
            infoLineTextBlock.Inlines.Add(
                new Run(appText)
                {
                    FontSize = infoLineTextBlock.Inlines.First().FontSize / 2,
                });
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            singletonEnforcer.closeCall(this);
        }
        void reportBugButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            autoUpdaterAttached update = new autoUpdaterAttached(App.Args);
            // The subject line embeds the application name and the current version, so bug mails
            // identify the build that sent them.
            process.StartInfo.FileName = "mailto:support@vendor.example?subject=" + appName + " application bug (v " + update.currentVersion.ToString() + " )";
            process.Start();
        }
        void EvmeViaLogoClick(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor.example/");
        }
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
            // Marking the event handled stops it from being processed further once the browser has
            // been launched.
            e.Handled = true;
        }
        private void openLogsFolder(object sender, System.Windows.RoutedEventArgs e)
        {
            // If the logs folder does not exist, the click does nothing and shows no message.
            if (System.IO.Directory.Exists(ApplicationFolders.LogsFolder))
            {
                // Open the logs folder
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    Arguments = ApplicationFolders.LogsFolder,
                    FileName = "explorer.exe",
                });
            }
        }
    }
}
