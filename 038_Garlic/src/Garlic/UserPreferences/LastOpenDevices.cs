/*
 * Saves and restores the application's open views. GetCurrentApplicationState takes a snapshot of
 * the theme, the main-window tabs and the mini windows on the UI thread. Serialize and
 * DeserializeNoThrow convert that snapshot to JSON and back. ReCreate applies the saved theme,
 * makes sure a main-window tab exists, creates each saved view in the stored order, and then
 * launches ready self-hosted servers unless the command line disables that.
 */
using ControlzEx.Theming;
using Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;

namespace Garlic.UserPreferences
{
    /// <summary>
    /// With DataContract, Newtonsoft.Json serializes only DataMember members, which is why these
    /// two private properties are still written and read.
    /// </summary>
    [DataContract]
    public class LastOpenDevices
    {

        [DataMember]
        private List<ISingleTabOrWindowInfo> LastViews { get; set; } = new List<ISingleTabOrWindowInfo> { };

        [DataMember]
        private string ApplicationWideAccent { get; set; } = "Cobalt";

        /// <summary>
        /// Concatenates every view's serial numbers, so a device shown in several views appears
        /// more than once.
        /// </summary>
        public List<string> AllSerialNumbers => LastViews.SelectMany(x => x.DevicesSerialNumbers).ToList();

        /// <summary>
        /// Returns null when no open main window has that index.
        /// </summary>
        public static MainWindow GetMainWindowIfExists(int index)
        {
            return Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(x => x.Index == index);
        }

        private void LaunchSelfHostedServers()
        {
            var updateSelfHostedServersStampFilePath = System.IO.Path.Combine(GlobalStuff.ExecutableDirectory, "UpdateSelfHostedServers");
            // Only the stamp file's presence asks for updates. Its contents are not read.
            bool shouldTryUpdatingSelfHosts= System.IO.File.Exists(updateSelfHostedServersStampFilePath);
            var servers = SelfHostedServer.GetReadyServersSerialNumbers();
            int countLaunched = 0;
            foreach (var item in servers)
            {
                try
                {
                    SelfHostedServer.LaunchReadyServerAsync(item, shouldTryUpdatingSelfHosts);
                    // Launches are spaced half a second apart. A launch that throws is logged, and
                    // the loop moves on to the next server.
                    System.Threading.Thread.Sleep(500);
                    countLaunched++;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("failed launching self-hosted server with serial number "+item);
                    Utils.exceptionLogger.logException(e);
                }
            }
            if (shouldTryUpdatingSelfHosts)
            {
               var countUpdated = servers.Where(x => SelfHostedServer.CheckIfSelfHostExeNeedsUpdating(x)).Count();
               // The stamp is removed only once no server still needs updating. Otherwise updates
               // are attempted again on the next start.
               if (countUpdated == 0)
               {
                    System.IO.File.Delete(updateSelfHostedServersStampFilePath);
               }
            }
            SelfHostedServer.CleanupMarkedServers();
        }

        private void AddMainWindowIfEmpty()
        {
            // Adds a placeholder tab for window 0 with no device selected when no saved view is of
            // either main-window tab type. Mini-window entries alone don't count.
            if (LastViews.Count(x => x.Type == "SingleDeviceFullControlTabPersister" || x.Type == "MultipleDevicesTabPersister") == 0)
            {
                LastViews.Add(new SingleDeviceFullControlTabPersister() { MotorsPanelWidth = 300, SerialNumber = "Not selected", WindowIndex = 0, WindowSize = restoreWindowState.restoreWindowPlacement.SafeFallbackValue });
            }
        }

        public static LastOpenDevices GetDefaultEmptyState()
        {
            var ret = new LastOpenDevices();
            ret.AddMainWindowIfEmpty();
            return ret;
        }

        /// <summary>
        /// Applying and detecting the saved theme can fail at startup, and any such failure is
        /// ignored so restoring still proceeds.
        /// </summary>
        public void ReCreate()
        {
            try
            {
                ThemeManager.Current.ChangeTheme(Application.Current, FindTheme(ApplicationWideAccent));
                AccentColorMenuData.SetPulsatingWarningGridToColor(ControlzEx.Theming.ThemeManager.Current.DetectTheme(Application.Current));
            }
            catch { }

            AddMainWindowIfEmpty();
            // Each view's Create runs while IsApplicationStarting is true, in saved order:
            // main-window tabs before mini windows.
            GlobalStuff.Default.IsApplicationStarting = true;
            foreach (var item in LastViews)
            {
                item.Create();
            }
            GlobalStuff.Default.IsApplicationStarting = false;
            if (!App.CommandLineParams.NoAutoLaunch)
            {
                LaunchSelfHostedServers();
            }
        }

        /// <summary>
        /// The theme of that name ("Light.Blue"), else the first theme of that accent ("Blue"), else
        /// the first theme there is.
        /// </summary>
        private static Theme FindTheme(string name)
        {
            return ThemeManager.Current.GetTheme(name)
                ?? ThemeManager.Current.Themes.FirstOrDefault(x => x.ColorScheme == name)
                ?? ThemeManager.Current.Themes.First();
        }

        /// <summary>
        /// The custom converter rebuilds each interface-typed LastViews entry as its concrete
        /// class.
        /// </summary>
        public static LastOpenDevices DeserializeNoThrow(string json)
        {
            return JsonSerializationHelpers.ParseFromStringNoThrow<LastOpenDevices>(json, new SingleTabOrWindowInfoSerializer());
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, new SingleTabOrWindowInfoSerializer());
        }



        public static LastOpenDevices GetCurrentApplicationState()
        {
            var ret = new LastOpenDevices();
            // The windows and the theme belong to the UI thread, so the snapshot is taken there.
            // Invoke blocks the caller until it finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Keeps the default accent when no theme is detected.
                ret.ApplicationWideAccent = ThemeManager.Current.DetectTheme(Application.Current)?.Name ?? ret.ApplicationWideAccent;
                var mainWindows = Application.Current.Windows.OfType<MainWindow>().ToList();
                foreach (var win in mainWindows)
                {
                    foreach (var item in win.TabContents)
                    {
                        var tab = item.GetPersistInfo();
                        // Tabs of this type also record their window's index and placement, tying
                        // them to the main window they were in.
                        if (tab is TabInWindowInfo)
                        {
                            (tab as TabInWindowInfo).WindowSize = restoreWindowState.restoreWindowPlacement.GetPlacementStruct(win);
                            (tab as TabInWindowInfo).WindowIndex = win.Index;
                        }
                        ret.LastViews.Add(tab);
                    }
                }
                // Each mini window is saved as one entry, after all main-window tabs.
                var miniViewWindows = Application.Current.Windows.OfType<MiniViewWindow>().ToList();
                foreach (var win in miniViewWindows)
                {
                    ret.LastViews.Add(win.GetPersistInfo());
                }
            });

            return ret;
        }
    }
}
