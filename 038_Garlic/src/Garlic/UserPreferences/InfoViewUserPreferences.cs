using PropertyChanged;

namespace Garlic.UserPreferences
{
    /// <summary>
    /// Which parts of a device tab's info view are open; saved with the tab.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class InfoViewUserPreferences
    {
        public bool ShowPresets { get; set; } = true;

        public bool ShowRecentWavelengths { get; set; } = true;

        public bool ShowSavedMotorPositions { get; set; } = true;

        public bool ShowPowerMeters { get; set; } = true;
    }
}
