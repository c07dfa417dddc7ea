using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Navigation;
using ApplicationInsightsWeaver;
using autoUpdater;
using Garlic;
using GlobalStuff = Garlic.GlobalStuff;
using MahApps.Metro.Controls;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Services;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using Utils;
using Utils.Telemetry;

namespace Garlic
{
	public partial class HelpView : MetroWindow, INotifyPropertyChanged
	{
		private autoUpdaterAttached.tryCheckForUpdateResult _UpdateCheckResult;
		private bool _IsNewVersionReadyForDownload;
		private bool _IsFeedbackChannelAvailable;
		private bool _IsCheckingForIsFeedbackChannelAvailable;
		private bool _ErrorOnFeedbackSent;
		private bool _FeedbackSentOk;
		private bool _IsUpToDate;
		private string _FeedbackText;
		private string _LastSentFeedbackText;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public autoUpdaterAttached AutoUpdater
		{
			get
			{
				return new autoUpdaterAttached(App.Args);
			}
		}

		private autoUpdaterAttached.tryCheckForUpdateResult UpdateCheckResult
		{
			get
			{
				return this._UpdateCheckResult;
			}
			set
			{
				HelpView helpView = this;
				if (object.Equals(this._UpdateCheckResult, value))
					return;
				this._UpdateCheckResult = value;
				helpView.OnPropertyChanged("UpdateCheckResult");
			}
		}

		public bool IsNewVersionReadyForDownload
		{
			get
			{
				return this._IsNewVersionReadyForDownload;
			}
			private set
			{
				HelpView helpView = this;
				if (this._IsNewVersionReadyForDownload == value)
					return;
				this._IsNewVersionReadyForDownload = value;
				helpView.OnPropertyChanged("IsNewVersionReadyForDownload");
			}
		}

		public bool IsFeedbackChannelAvailable
		{
			get
			{
				return this._IsFeedbackChannelAvailable;
			}
			private set
			{
				HelpView helpView = this;
				if (this._IsFeedbackChannelAvailable == value)
					return;
				this._IsFeedbackChannelAvailable = value;
				helpView.OnPropertyChanged("IsFeedbackChannelAvailable");
			}
		}

		public bool IsCheckingForIsFeedbackChannelAvailable
		{
			get
			{
				return this._IsCheckingForIsFeedbackChannelAvailable;
			}
			private set
			{
				HelpView helpView = this;
				if (this._IsCheckingForIsFeedbackChannelAvailable == value)
					return;
				this._IsCheckingForIsFeedbackChannelAvailable = value;
				helpView.OnPropertyChanged("IsCheckingForIsFeedbackChannelAvailable");
			}
		}

		public bool ErrorOnFeedbackSent
		{
			get
			{
				return this._ErrorOnFeedbackSent;
			}
			private set
			{
				HelpView helpView = this;
				if (this._ErrorOnFeedbackSent == value)
					return;
				this._ErrorOnFeedbackSent = value;
				helpView.OnPropertyChanged("ErrorOnFeedbackSent");
			}
		}

		public bool FeedbackSentOk
		{
			get
			{
				return this._FeedbackSentOk;
			}
			private set
			{
				HelpView helpView = this;
				if (this._FeedbackSentOk == value)
					return;
				this._FeedbackSentOk = value;
				helpView.OnPropertyChanged("FeedbackSentOk");
			}
		}

		public bool IsUpToDate
		{
			get
			{
				return this._IsUpToDate;
			}
			private set
			{
				HelpView helpView = this;
				if (this._IsUpToDate == value)
					return;
				this._IsUpToDate = value;
				helpView.OnPropertyChanged("IsUpToDate");
			}
		}

		public string FeedbackText
		{
			get
			{
				return this._FeedbackText;
			}
			set
			{
				HelpView helpView = this;
				if (string.Equals(this._FeedbackText, value, StringComparison.Ordinal))
					return;
				this._FeedbackText = value;
				helpView.OnPropertyChanged("FeedbackText");
			}
		}

		private string LastSentFeedbackText
		{
			get
			{
				return this._LastSentFeedbackText;
			}
			set
			{
				HelpView helpView = this;
				if (string.Equals(this._LastSentFeedbackText, value, StringComparison.Ordinal))
					return;
				this._LastSentFeedbackText = value;
				helpView.OnPropertyChanged("LastSentFeedbackText");
			}
		}

		private static string DefaultFeedbackText
		{
			get
			{
				return "If you want to receive an answer plese let me know your email address.";
			}
		}

		[IgnoreTelemetry]
		public void AcivateAndShowSection(HelpView.HelpSections openThisSection)
		{
			this.Activate();
			this.Show();
			this.MainTabControl.SelectedIndex = (int)openThisSection;
		}

		[PostSharpCommand]
		public ICommand NavigateToPlayStoreCommand { get; private set; }

		public void NavigateToPlayStore()
		{
			Process.Start(new ProcessStartInfo("https://play.google.com/store/apps/details?id=PLAY_STORE_APP_ID&utm_source=WinTopas4Desktop"));
		}

		[PostSharpCommand]
		public ICommand NavigateToAppStoreCommand { get; private set; }

		public void NavigateToAppStore()
		{
			Process.Start(new ProcessStartInfo("https://itunes.apple.com/us/app/wintopas4/idAPP_STORE_APP_ID?ls=1&mt=8&ct=WinTopas4Desktop"));
		}

		[PostSharpCommand]
		public ICommand UpdateNewVersionCommand { get; private set; }

		public void UpdateNewVersion()
		{
			GlobalStuff.Default.DownloadUpdate();
		}

		[PostSharpCommand]
		public ICommand SendFeedbackCommand { get; private set; }

		public void SendFeedback()
		{
			this._SendFeedback(false);
		}

		private void ReportBugButtonClick(object sender, RoutedEventArgs e)
		{
			if (TelemetryAvailableChecker.IsTelemetryServerReachable())
				return;
			Process process = new Process();
			autoUpdaterAttached updaterAttached = new autoUpdaterAttached(App.Args);
			process.StartInfo.FileName = "mailto:support@vendor.example;developer@vendor.example?subject=WinTopas4 application bug (v " + updaterAttached.currentVersion.ToString() + " )";
			process.Start();
		}

		private void EvmeViaLogoClick(object sender, RoutedEventArgs e)
		{
			Process.Start("http://www.vendor.example/");
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(e.Uri.AbsoluteUri);
			this.NavigateToLink(e.Uri.AbsolutePath);
			e.Handled = true;
		}

		public void NavigateToLink(string link)
		{
		}

		private void ThisUserControl_Closing(object sender, CancelEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(this.FeedbackText) || this.FeedbackText == HelpView.DefaultFeedbackText || this.FeedbackText == this.LastSentFeedbackText)
				return;
			this._SendFeedback(true);
		}

		private void _SendFeedback(bool isUnSent)
		{
			this.LastSentFeedbackText = this.FeedbackText;
			EventTelemetry eventTelemetry = new EventTelemetry("Feedback");
			eventTelemetry.Properties.Add("Text", this.FeedbackText);
			eventTelemetry.Properties.Add("UnSent", isUnSent.ToString());
			List<string> list1 = UserPreferences.LastOpenDevices.GetCurrentApplicationState().AllSerialNumbers.Distinct().ToList();
			List<string> list2 = MintServicesClientHelpers.LocateDevices().Select(x => x.SerialNumber).ToList();
			eventTelemetry.Properties.Add("ClientSNs", JsonConvert.SerializeObject(list1));
			eventTelemetry.Properties.Add("ServerSNs", JsonConvert.SerializeObject(list2));
			List<string> list3 = list1.Where(x => x != ServicesProvider.InvalidSerialNumber).Distinct().ToList();
			if (list3.Count == 1)
				eventTelemetry.Properties.Add("SN", list3.Single());
			if (!isUnSent)
			{
				if (TelemetryAvailableChecker.IsTelemetryServerReachable())
					this.FeedbackSentOk = true;
				else
					this.ErrorOnFeedbackSent = true;
			}
			App.Telemetry.TrackEvent(eventTelemetry);
		}

		public HelpView()
		{
			this._IsCheckingForIsFeedbackChannelAvailable = true;
			this._FeedbackText = HelpView.DefaultFeedbackText;
			this._LastSentFeedbackText = HelpView.DefaultFeedbackText;
			this.InitializeComponent();
			PostSharpCommandBinder.BindCommands(this);
			this.DataContext = this;
			Task.Run(() =>
			{
				bool ok = TelemetryAvailableChecker.IsTelemetryServerReachable();
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					this.IsFeedbackChannelAvailable = ok;
					this.IsCheckingForIsFeedbackChannelAvailable = false;
				}));
			});
			Task.Factory.StartNew(() =>
			{
				this.UpdateCheckResult = GlobalStuff.Default.TryCheckForUpdate();
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					this.IsNewVersionReadyForDownload = this.UpdateCheckResult.isNewerVersionAvailable;
					this.IsUpToDate = !this.UpdateCheckResult.isNewerVersionAvailable && this.UpdateCheckResult.checkSuccessful;
				}));
			});
		}

		public enum HelpSections
		{
			About,
			InteractionStrings,
			Feedback,
		}
	}
}
