/*
 * Power meter roles: measuring power or aligning the beam.
 */
namespace Mint.Sensing
{
    public enum PowerMeterPurposeEnum
    {
        MeasurePower,
        AlignBeam
    }
}
