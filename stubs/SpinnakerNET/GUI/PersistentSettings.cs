// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GUI's persistent settings, kept as XML
// in the user's local application data; a missing or unreadable file leaves the defaults.
using System;
using System.IO;
using System.Xml.Serialization;

namespace SpinnakerNET.GUI
{
    public class ImageDrawingWindowPersistentSettings
    {
        public int CrosshairOffsetX { get; set; }
        public int CrosshairOffsetY { get; set; }
        public uint CrosshairLineLength { get; set; } = 100;
        public uint CrosshairStrokeThickness { get; set; } = 4;
        public double LoupeHeight { get; set; } = 400;
        public double LoupeWidth { get; set; } = 400;
        public double LoupeZoomRatio { get; set; } = 0.3;
        public uint HeatmapLowerColor { get; set; } = 1;
        public uint HeatmapUpperColor { get; set; } = 7;
        public uint HeatmapLowerROI { get; set; }
        public uint HeatmapUpperROI { get; set; } = 100;
        public bool ShowInferenceLabel { get; set; }
        public string InferenceLabelFilePath { get; set; } = "";
        public double InferenceLabelMinConfidence { get; set; } = 90;
        public double InferenceLabelFontSize { get; set; } = 20;
        public string InferenceLabelFontFamily { get; set; } = "Century Gothic";
        public string InferenceLabelFontColor { get; set; } = "#FF008000";
        public bool SaveImageAsDisplayed { get; set; }
    }

    public class PersistentSettings
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ImageDrawingWindowPersistentSettings));
        private static readonly Lazy<PersistentSettings> instance = new Lazy<PersistentSettings>(() =>
        {
            var settings = new PersistentSettings();
            settings.LoadPersistentSettings();
            return settings;
        });

        public static PersistentSettings Instance => instance.Value;

        public static string FilePath { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpinnakerNET", "PersistentSettings.xml");

        public ImageDrawingWindowPersistentSettings ImageDrawingWindowPersistentSettings { get; private set; } = new ImageDrawingWindowPersistentSettings();

        public void LoadPersistentSettings()
        {
            if (!File.Exists(FilePath))
                return;
            try
            {
                using (var file = File.OpenRead(FilePath))
                    ImageDrawingWindowPersistentSettings = (ImageDrawingWindowPersistentSettings)Serializer.Deserialize(file);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void SavePersistentSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var file = File.Create(FilePath))
                Serializer.Serialize(file, ImageDrawingWindowPersistentSettings);
        }
    }
}
