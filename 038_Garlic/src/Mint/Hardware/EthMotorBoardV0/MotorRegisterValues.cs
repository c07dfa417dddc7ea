namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// Register values of the board's stepper driver (L6470 units: speeds in step/tick with a
    /// 250 ns tick, ACC in step/tick² · 2^40, KVAL_RUN in 1/256 of the supply, slopes in 2^-16,
    /// OCD_TH in 375 mA and STALL_TH in 31.25 mA steps above the first).
    /// </summary>
    public class MotorRegisterValues
    {
        public int ACC { get; set; }
        public int MAX_SPEED { get; set; }
        public int MIN_SPEED { get; set; }
        public int FS_SPD { get; set; }
        public int KVAL_RUN { get; set; }
        public int INT_SPEED { get; set; }
        public int ST_SLP { get; set; }
        public int FN_SLP_ACC { get; set; }
        public int OCD_TH { get; set; }
        public int STALL_TH { get; set; }
    }
}
