/*
 * Saves and reopens a full-control tab for one device, restoring the motors panel width and the
 * info view preferences when the created content is a SingleTopasView.
 */
namespace Garlic.UserPreferences
{
    public class SingleDeviceFullControlTabPersister : TabInWindowInfo
    {
        public string SerialNumber { get; set; }
        public double MotorsPanelWidth { get; set; }
        public InfoViewUserPreferences InfoView { get; set; } = new InfoViewUserPreferences();

        [Newtonsoft.Json.JsonIgnore]
        public override System.Collections.Generic.List<string> DevicesSerialNumbers
        {
            get { return new System.Collections.Generic.List<string>() { SerialNumber }; }
        }

        protected override TabContent CreateTabContent()
        {
            var content = TabManager.CreateSingleDeviceTab(SerialNumber);
            if (content.Content is SingleTopasView singleView)
            {
                // Any exception while applying these preferences is swallowed, so the tab content
                // is still returned.
                try
                {
                    singleView.SetMotorsControlWidth(MotorsPanelWidth);
                    singleView.DefaultInfoViewControl.ApplyUserPrefernces(InfoView);
                }
                catch { }
            }

            return content;
        }
    }
}
