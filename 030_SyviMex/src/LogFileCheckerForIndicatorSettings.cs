/*
 * Plain settings bag handed to the LogFileCheckerForIndicator constructor, which copies each
 * property into the checker. Defaults give a named but invalid device and file, scale 1, four
 * significant digits, a three-second period and an empty test expression.
 */
namespace SyviMex
{
    public class LogFileCheckerForIndicatorSettings
    {
        public string Device                   { get; set; } = "NoSuchDevice.txt";
        public string Filename                 { get; set; } = "Invalid.txt";
        public string Label                    { get; set; } = "";
        public string UnitsName                { get; set; } = "";
        public double Multiplier               { get; set; } = 1;
        public double MaxValueAge              { get; set; }
        public int    NumberOfSignificantDigits{ get; set; } = 4;
        public int    PeriodInSeconds          { get; set; } = 3;
        public string Function                 { get; set; } = "";
        public bool   InsertBreak              { get; set; } = false;
        public double FontSize                 { get; set; } = 0;
    }
}
