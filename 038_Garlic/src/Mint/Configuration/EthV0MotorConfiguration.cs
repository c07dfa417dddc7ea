/*
 * Adds six integer driver register values to a motor's settings for the Eth_V0 hardware type. Each
 * register is a data member, and its setter goes through the base class's SetField, so
 * PropertyChanged fires only when the value really changes. The constructor sets HardwareType,
 * which keeps the type and the class in agreement, the pairing MotorConfigurationChecker demands.
 */
using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// A motor on an Eth motor board, with the stepper driver registers the board is set up with.
    /// </summary>
    [DataContract]
    public class EthV0MotorConfiguration : MotorConfiguration
    {
        private int st_Slp;
        private int fn_Slp_Acc;
        private int int_Speed;
        private int ocd_Th;
        private int stall_Th;
        private int fs_Spd;

        public EthV0MotorConfiguration()
        {
            HardwareType = MotorsHardwareType.Eth_V0;
        }

        [DataMember]
        public int St_Slp { get => st_Slp; set => SetField(ref st_Slp, value); }

        [DataMember]
        public int Fn_Slp_Acc { get => fn_Slp_Acc; set => SetField(ref fn_Slp_Acc, value); }

        [DataMember]
        public int Int_Speed { get => int_Speed; set => SetField(ref int_Speed, value); }

        [DataMember]
        public int Ocd_Th { get => ocd_Th; set => SetField(ref ocd_Th, value); }

        /// <summary>
        /// The data member names default to the property names, so these two are stored in upper
        /// case, unlike the four above.
        /// </summary>
        [DataMember]
        public int STALL_TH { get => stall_Th; set => SetField(ref stall_Th, value); }

        [DataMember]
        public int FS_SPD { get => fs_Spd; set => SetField(ref fs_Spd, value); }
    }
}
