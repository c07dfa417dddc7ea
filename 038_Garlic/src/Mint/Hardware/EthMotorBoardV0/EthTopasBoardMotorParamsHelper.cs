using System.Collections.Generic;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// The motor models offered for Eth_V0 motors. The three entries are example motors, not a
    /// list of real ones: for a 24 V supply, KVAL_RUN comes from the phase resistance and rated
    /// current, INT_SPEED from 4R/(2πL), ST_SLP and FN_SLP_ACC from the back-EMF constant; the
    /// other values are not from the motors' data.
    /// </summary>
    public class EthTopasBoardMotorParamsHelper
    {
        public List<MotorParametersEntry> MotorParametersList { get; } = new List<MotorParametersEntry>
        {
            new MotorParametersEntry
            {
                ManufAndModel = "Generic NEMA 17, 1.7 A, 1.65 Ω, 2.8 mH",
                OptimalRegisterValues = new MotorRegisterValues
                {
                    ACC = 137, MAX_SPEED = 66, MIN_SPEED = 0, FS_SPD = 52, KVAL_RUN = 30,
                    INT_SPEED = 6295, ST_SLP = 20, FN_SLP_ACC = 41, OCD_TH = 7, STALL_TH = 63
                }
            },
            new MotorParametersEntry
            {
                ManufAndModel = "Generic NEMA 14, 0.8 A, 5.0 Ω, 6.5 mH",
                OptimalRegisterValues = new MotorRegisterValues
                {
                    ACC = 103, MAX_SPEED = 52, MIN_SPEED = 0, FS_SPD = 39, KVAL_RUN = 43,
                    INT_SPEED = 8216, ST_SLP = 13, FN_SLP_ACC = 35, OCD_TH = 3, STALL_TH = 31
                }
            },
            new MotorParametersEntry
            {
                ManufAndModel = "Generic NEMA 11, 0.67 A, 4.5 Ω, 4.1 mH",
                OptimalRegisterValues = new MotorRegisterValues
                {
                    ACC = 69, MAX_SPEED = 39, MIN_SPEED = 0, FS_SPD = 39, KVAL_RUN = 32,
                    INT_SPEED = 11722, ST_SLP = 8, FN_SLP_ACC = 19, OCD_TH = 2, STALL_TH = 25
                }
            },
        };
    }
}
