/*
 * Tab content for a single device, backed by one Locator. It persists the device's serial number
 * and, when the content is a SingleTopasView, that view's motors panel width and info view
 * preferences. Disposing the tab disposes the locator.
 */
using System.Windows.Controls;
using Garlic.UserPreferences;

namespace Garlic
{
    public class TabContentForSingleDevice : TabContent
    {
        public Locator Locator { get; private set; }

        public TabContentForSingleDevice(UserControl content, UserControl header, Locator locator)
            : base(content, header)
        {
            Locator = locator;
        }

        public override ISingleTabOrWindowInfo GetPersistInfo()
        {
            var persistInfo = new SingleDeviceFullControlTabPersister()
            {
                SerialNumber = Locator.ServicesProvider.SerialNumber
            };

            // Any other content type saves only the serial number, and the layout fields keep
            // their defaults.
            if (Content is SingleTopasView singleTopasView)
            {
                // ActualWidth is the width as currently rendered, so it records the size the user
                // last dragged the panel to.
                persistInfo.MotorsPanelWidth = singleTopasView.MotorsPanelColumn.ActualWidth;
                persistInfo.InfoView = singleTopasView.DefaultInfoViewControl.GetPreferences();
            }

            return persistInfo;
        }

        protected override void ActualDispose()
        {
            // A null locator is skipped.
            Locator?.Dispose();
        }
    }
}
