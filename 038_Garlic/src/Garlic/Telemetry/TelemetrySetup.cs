using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Garlic.UserPreferences;
using Newtonsoft.Json;
using Utils.Telemetry;

namespace Garlic.Telemetry
{
    public class TelemetrySetup : TelemetryInitializer
    {
        public override string ReleaseKey => "RELEASE_INSTRUMENTATION_KEY";

        public override string DevKey => "DEV_INSTRUMENTATION_KEY";

        public override string TelemetryFolder => Path.Combine(GlobalStuff.TemporaryFolder, "TMD");

        public override void CustomTelemetryInitializion(ITelemetry telemetry)
        {
            telemetry.Context.Properties.Add("App", "W");
            // Invariant culture keeps the value independent of the user's locale.
            telemetry.Context.Properties.Add("AcessLevel", GlobalStuff.Default.AccessLevel.ToString(CultureInfo.InvariantCulture));

            AddSerialsToExceptions(telemetry);
        }

        private void AddSerialsToExceptions(ITelemetry data)
        {
            // Only exception telemetry gets serial numbers. Other items carry just App and
            // AcessLevel.
            var asException = data as ExceptionTelemetry;
            if (asException != null)
            {
                // This way if two windows are open, with the same SN, the serial number is reported only once.
                List<string> noDuplicates = LastOpenDevices.GetCurrentApplicationState().AllSerialNumbers.Distinct().ToList();

                // Properties hold strings only, so the list is sent as a JSON array, for example
                // ["A","B"].
                asException.Properties.Add("ClientSNs", JsonConvert.SerializeObject(noDuplicates)); // All devices that are opened, whether or not they are directly target of this exception.

                if (noDuplicates.Count == 1)
                {
                    asException.Properties.Add("SN", noDuplicates.Single()); // Otherwise we dont know which one "has an issue".
                }
            }
        }
    }
}
