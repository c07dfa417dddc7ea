/*
 * Trigger signal sources; Description attributes give spaced display text, while RA has none.
 */
using System.ComponentModel;

namespace LightComposer.Device.TriggerControl.TriggerEnums
{
    public enum TriggerSignalEnableOptions
    {
        [Description("OSC TTL")]
        OSC_TTL,
        [Description("PP ON")]
        PP_ON,
        RA,
        [Description("OSC PD")]
        OSC_PD
    }
}
