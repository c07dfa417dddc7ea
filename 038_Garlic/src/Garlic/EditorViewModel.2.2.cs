using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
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
        /// <summary>
        /// Currently only yields for one millisecond; it sets no data.
        /// </summary>
        public async Task _SetPowerScannerData()
        {
            await Task.Delay(1);
        }

        /// <summary>
        /// Async void wrapper so a command can start the step; exceptions are not returned to the
        /// caller.
        /// </summary>
        private async void _StartSetPowerScannerData()
        {
            await _SetPowerScannerData();
        }
    }
}
