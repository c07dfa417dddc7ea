/*
 * Holds a single value paired with a motor index, both publicly mutable.
 */
namespace WinTopas3Curves
{
    public class MotorPositionValue
    {
        public double Value;
        public int MotorIndex;

        public MotorPositionValue()
        {
        }
    }
}
