/*
 * Diode input sockets A0–A7, each valued as its index 0–7.
 */
namespace Mint.Sensing
{
    public enum EthMotorBoardDiodeSocketEnum
    {
        A0 = 0x00,
        A1 = 0x01,
        A2 = 0x02,
        A3 = 0x03,
        A4 = 0x04,
        A5 = 0x05,
        A6 = 0x06,
        A7 = 0x07   
    }
}
