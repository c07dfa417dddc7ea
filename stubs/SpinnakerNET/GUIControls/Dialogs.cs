// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GUI's dialogs for the crosshair, the
// loupe, the displayed frame rate limit, the heatmap (which hands its colours and range to the heatmap utility)
// and the inference labels, as plain settings windows.
using System;
using System.Windows.Media;
using SpinnakerNET.ImageProcessing;

namespace SpinnakerNET.GUI
{
    public class CrosshairControl : SettingsWindow
    {
        private readonly System.Windows.Controls.TextBox lineLength, strokeThickness, offsetX, offsetY;

        public CrosshairControl(uint lineLength, uint strokeThickness, int offsetX, int offsetY) : base("Crosshair Settings", "OK")
        {
            LineLength = lineLength;
            StrokeThickness = strokeThickness;
            OffsetX = offsetX;
            OffsetY = offsetY;
            this.lineLength = AddField("Line length (% of the image)");
            this.strokeThickness = AddField("Stroke thickness");
            this.offsetX = AddField("Offset X");
            this.offsetY = AddField("Offset Y");
        }

        public uint LineLength { get; private set; }
        public uint StrokeThickness { get; private set; }
        public int OffsetX { get; private set; }
        public int OffsetY { get; private set; }

        protected override void Load()
        {
            lineLength.Text = LineLength.ToString();
            strokeThickness.Text = StrokeThickness.ToString();
            offsetX.Text = OffsetX.ToString();
            offsetY.Text = OffsetY.ToString();
        }

        protected override void Accept()
        {
            var values = (uint.Parse(lineLength.Text), uint.Parse(strokeThickness.Text), int.Parse(offsetX.Text), int.Parse(offsetY.Text));
            (LineLength, StrokeThickness, OffsetX, OffsetY) = values;
            DialogResult = true;
        }
    }

    public class LoupeControl : SettingsWindow
    {
        private readonly System.Windows.Controls.TextBox width, height, aspectRatio;

        public LoupeControl(double loupeWidth, double loupeHeight, double loupeAspectRatio) : base("Loupe Settings", "OK")
        {
            LoupeWidth = loupeWidth;
            LoupeHeight = loupeHeight;
            LoupeAspectRatio = loupeAspectRatio;
            width = AddField("Loupe width");
            height = AddField("Loupe height");
            aspectRatio = AddField("Zoom ratio (share of the loupe sampled)");
        }

        public double LoupeWidth { get; private set; }
        public double LoupeHeight { get; private set; }
        public double LoupeAspectRatio { get; private set; }

        protected override void Load()
        {
            width.Text = LoupeWidth.ToString();
            height.Text = LoupeHeight.ToString();
            aspectRatio.Text = LoupeAspectRatio.ToString();
        }

        protected override void Accept()
        {
            var values = (double.Parse(width.Text), double.Parse(height.Text), double.Parse(aspectRatio.Text));
            (LoupeWidth, LoupeHeight, LoupeAspectRatio) = values;
            DialogResult = true;
        }
    }

    public class DisplayedFPSControl : SettingsWindow
    {
        private readonly System.Windows.Controls.CheckBox enable;
        private readonly System.Windows.Controls.TextBox framesPerSecond;

        public DisplayedFPSControl() : base("Limit Displayed Frame Rate", "OK")
        {
            enable = AddCheck("Limit the displayed frame rate");
            framesPerSecond = AddField("Displayed frames per second");
        }

        public bool NewChangesMade { get; set; }
        public bool EnableFPSControl { get; set; }
        public float DisplayedFPS { get; set; } = 30;

        protected override void Load()
        {
            enable.IsChecked = EnableFPSControl;
            framesPerSecond.Text = DisplayedFPS.ToString();
        }

        protected override void Accept()
        {
            DisplayedFPS = float.Parse(framesPerSecond.Text);
            EnableFPSControl = enable.IsChecked == true;
            NewChangesMade = true;
            DialogResult = true;
        }
    }

    public class HeatmapControl : SettingsWindow
    {
        private readonly System.Windows.Controls.TextBox lowerColor, upperColor, lowerROI, upperROI;

        public HeatmapControl(uint lowerColor, uint upperColor, uint lowerROI, uint upperROI, PolarizationMethod polarMethod) : base("Heatmap Settings", "Apply")
        {
            LowerColor = lowerColor;
            UpperColor = upperColor;
            LowerROI = lowerROI;
            UpperROI = upperROI;
            PolarMethod = polarMethod;
            this.lowerColor = AddField("Start colour (1 black, 2 blue, 3 cyan, 4 green, 5 yellow, 6 red, 7 white)");
            this.upperColor = AddField("End colour");
            this.lowerROI = AddField("Range start (% of the grey scale)");
            this.upperROI = AddField("Range end (% of the grey scale)");
            Apply();
        }

        public uint LowerColor { get; private set; }
        public uint UpperColor { get; private set; }
        public uint LowerROI { get; private set; }
        public uint UpperROI { get; private set; }
        public PolarizationMethod PolarMethod { get; set; }

        protected override void Load()
        {
            lowerColor.Text = LowerColor.ToString();
            upperColor.Text = UpperColor.ToString();
            lowerROI.Text = LowerROI.ToString();
            upperROI.Text = UpperROI.ToString();
        }

        protected override void Accept()
        {
            var values = (uint.Parse(lowerColor.Text), uint.Parse(upperColor.Text), uint.Parse(lowerROI.Text), uint.Parse(upperROI.Text));
            (LowerColor, UpperColor, LowerROI, UpperROI) = values;
            Apply();
        }

        private void Apply()
        {
            ManagedImageUtilityHeatmap.SetHeatmapColorGradient((HeatmapColor)LowerColor, (HeatmapColor)UpperColor);
            ManagedImageUtilityHeatmap.SetHeatmapRange(LowerROI, UpperROI);
        }
    }

    public class InferenceControl : SettingsWindow
    {
        private readonly System.Windows.Controls.TextBox labelFilePath, minConfidence, fontFamily, fontSize, fontColor;

        public InferenceControl(string labelFilePath, double minConfidence, FontFamily fontFamily, double fontSize, Brush fontColor) : base("Inference Label Settings", "Apply")
        {
            InferenceLabelFilePath = labelFilePath;
            InferenceMinConfidence = minConfidence;
            InferenceFontFamily = fontFamily;
            InferenceFontSize = fontSize;
            InferenceFontColor = fontColor;
            this.labelFilePath = AddField("Label file (one class label a line)");
            this.minConfidence = AddField("Minimum confidence (%)");
            this.fontFamily = AddField("Font family");
            this.fontSize = AddField("Font size");
            this.fontColor = AddField("Font colour");
        }

        public event Action NotifyInferenceAppliedEvent;

        public string InferenceLabelFilePath { get; private set; }
        public double InferenceMinConfidence { get; private set; }
        public FontFamily InferenceFontFamily { get; private set; }
        public double InferenceFontSize { get; private set; }
        public Brush InferenceFontColor { get; private set; }

        protected override void Load()
        {
            labelFilePath.Text = InferenceLabelFilePath;
            minConfidence.Text = InferenceMinConfidence.ToString();
            fontFamily.Text = InferenceFontFamily.Source;
            fontSize.Text = InferenceFontSize.ToString();
            fontColor.Text = InferenceFontColor.ToString();
        }

        protected override void Accept()
        {
            var values = (double.Parse(minConfidence.Text), double.Parse(fontSize.Text), (Brush)new BrushConverter().ConvertFromString(fontColor.Text));
            InferenceLabelFilePath = labelFilePath.Text;
            (InferenceMinConfidence, InferenceFontSize, InferenceFontColor) = values;
            InferenceFontFamily = new FontFamily(fontFamily.Text);
            NotifyInferenceAppliedEvent?.Invoke();
        }
    }
}
