using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml;
using Garlic.Properties;
using GarlicEAL;
using GarlicLaser;
using LumeLaserInterface;
using MahApps.Metro.Controls.Dialogs;
using MemBus;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using SharedMemory;
using SimpleMvvmToolkit;
using UdpLocatorV2;

namespace Garlic
{
	public partial class EditorViewModel
	{
		public string ActiveOpticalConfigurationGUID { get; set; }

		public string ActiveSeparationConfigurationGUID { get; set; }

		public string ID { get; set; }




		public ICommand ClearRequiredPumpConfigurationCommand { get; private set; }

		public ICommand LetUserSelectOpticalConfigurationCommand { get; private set; }

		public ICommand CloneCurrentOpticalConfigurationCommand { get; private set; }

		public ICommand DeleteCurrentOpticalConfigurationCommand { get; private set; }

		public ICommand CloneCurrentSeparationConfigurationCommand { get; private set; }

		public ICommand DeleteCurrentSeparationConfigurationCommand { get; private set; }

		public ICommand LetUserSelectSeparationConfigurationCommand { get; private set; }
		
		/// <summary>
		/// Lets the user pick an optical configuration file and uploads it. A file whose GUID
		/// equals the active configuration's GUID is given a new GUID first, so the upload is
		/// handled as a new configuration.
		/// </summary>
		private async void _SelectAndUpdateFromLocalOpticalConfiguration()
		{
			var _OpenFileDialog = new OpenFileDialog()
			{
				Filter = "OpticalDevicesConfiguration" + "|*.opticalDevicesConfiguration",
				Multiselect = false,
				CheckPathExists = true
			};

			var _resultVar = _OpenFileDialog.ShowDialog();

			// Returns without change when the dialog is cancelled or the chosen path no longer
			// exists. A null result (dialog closed without a choice) is not false and passes this
			// check.
			if (_resultVar == false || _OpenFileDialog.FileName == null || !File.Exists(_OpenFileDialog.FileName))
				return;

			// A failed parse is reported to the user inside this call and comes back as null,
			// handled below.
			var _newCfgAsyncTask = await GlobalStuff.DeserializeObjectShowUserErrorAsync<OpticalDevicesConfiguration>(File.ReadAllText(_OpenFileDialog.FileName));
			var _newCfg = _newCfgAsyncTask;

			if (_newCfg == null)
				return;

			// manage situations where the user selects an existing configuration from disk
			if (_newCfg.GUID == OpticalConfiguration.GUID)
			{
				// generate a new GUID for the config
				_newCfg.GUID = Guid.NewGuid().ToString();
			}

			// Being async void, any exception thrown by the upload is not returned to the command
			// that started it.
			await UploadOpticalDeviceConfiguration(_newCfg);
		}




		/// <summary>
		/// Same flow as the optical loader, but for separation configurations, compared against the
		/// active SeparationConfiguration GUID.
		/// </summary>
		private async void _SelectAndUpdateFromLocalSeparationConfiguration()
		{
			var _OpenFileDialog = new OpenFileDialog()
			{
				Filter = "SeparationDevicesConfiguration" + "|*.separationDevicesConfiguration",
				Multiselect = false,
				CheckPathExists = true
			};

			var _resultVar = _OpenFileDialog.ShowDialog();

			if (_resultVar == false || _OpenFileDialog.FileName == null || !File.Exists(_OpenFileDialog.FileName))
				return;

			var _newCfgAsyncTask = await GlobalStuff.DeserializeObjectShowUserErrorAsync<SeparationDevicesConfiguration>(File.ReadAllText(_OpenFileDialog.FileName));
			var _newCfg = _newCfgAsyncTask;

			if (_newCfg == null)
				return;

			// manage situations where the user selects an existing configuration from disk
			if (_newCfg.GUID == SeparationConfiguration.GUID)
			{
				// generate a new GUID for the config
				_newCfg.GUID = Guid.NewGuid().ToString();
			}

			await UploadSeparationDeviceConfiguration(_newCfg);
		}




		private async void _SaveOpticalConfigurationToLocalFile()
		{
			// Indented JSON makes the saved file readable by hand. The same format is read back by
			// the loader above.
			var _json = JsonConvert.SerializeObject(OpticalConfiguration, Newtonsoft.Json.Formatting.Indented);

			// The suggested file name is the serial number and the configuration name joined by an
			// underscore, for example "SN1_Main.opticalDevicesConfiguration".
			await GlobalStuff.SaveSomethingToFileAsync(
				"OpticalDevicesConfiguration" + "|*.opticalDevicesConfiguration",
				ServicesProvider.SerialNumber + "_" + OpticalConfiguration.Name + ".opticalDevicesConfiguration",
				_json);
		}

	}
}
