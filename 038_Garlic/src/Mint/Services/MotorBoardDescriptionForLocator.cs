/*
 * One motor board's entry, by index, in a device's discovery reply.
 */
namespace Mint.Services
{
    public class MotorBoardDescriptionForLocator
    {
        public int BoardIndex { get; set; }
    }
}
