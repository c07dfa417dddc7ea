/*
 * Bundles what output operations share: the get-only Topas locator and the compressor calculator,
 * both set by the constructor. It also holds settable references to the configuration editor,
 * power splitter, and error and warning checkers. These stay null until something assigns them.
 */
using Garlic;
using LightComposer.Device.Helpers;
using LightComposer.PowerSplitter;
using Newtonsoft.Json;
using Serilog;
using VisualPropertyEditor;
using civ = LightComposer.OutputControl;
using cs = LightComposer.OutputControl.ChannelSettings;

namespace LightComposer.OutputControl
{
    public class OutputServices
    {
        public Locator Topas { get; }
        public CompressorCalculator CompressorCalculator { get; set; }
        public PropertyEditor ConfigurationEditor { get; set; }
        public PowerSplitter.PowerSplitter PowerSplitter { get; set; }
        public ErrorChecker.ErrorChecker ErrorChecker { get; set; }
        public ErrorChecker.ErrorChecker WarningChecker { get; set; }

        public OutputServices(Locator topas, CompressorCalculator compressorCalculator)
        {
            Topas = topas;
            CompressorCalculator = compressorCalculator;
        }
    }
}
