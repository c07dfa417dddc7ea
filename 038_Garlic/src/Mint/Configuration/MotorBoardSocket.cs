/*
 * Motor sockets M1–M12 are numbered 0–11, so M5 is 4; None is 255, outside that range.
 */
namespace Mint.Configuration
{
    public enum MotorBoardSocket
    {
        M1 = 0,
        M2 = 1,
        M3 = 2,
        M4 = 3,
        M5 = 4,
        M6 = 5,
        M7 = 6,
        M8 = 7,
        M9 = 8,
        M10 = 9,
        M11 = 10,
        M12 = 11,
        None = 255
    }
}
