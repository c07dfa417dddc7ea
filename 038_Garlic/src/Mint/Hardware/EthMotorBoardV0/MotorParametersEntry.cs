namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// A motor model and the register values that drive it best from the board.
    /// </summary>
    public class MotorParametersEntry
    {
        public string ManufAndModel { get; set; }

        public MotorRegisterValues OptimalRegisterValues { get; set; }
    }
}
