/*
 * Nests an enum of wavelength-setting states inside WavelengthSetter. Idle comes first, so it is
 * the enum's default, zero.
 */
namespace LightComposer
{
    public class WavelengthSetter
    {
        public enum WavelengthSettingState
        {
            Idle,
            Preparation,
            MovingMotorsToInitialPosition,
            AdjustingOutputBeam,
            Success,
            Fail,
            SoftFail
        }
    }
}
