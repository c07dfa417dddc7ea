/*
 * Selects which of two digital sensor positions on the motor board is meant.
 */
namespace Mint.Sensing
{
    public enum EthMotorBoardDigitalSensorLocation
    {
        First,
        Second
    }
}
