/*
 * Plain data types for a motor-and-I/O board: contract classes carrying limit-switch, shutter,
 * optocoupler and ADC readings, plus enums for error codes, interlock state and motor status bits.
 * The classes hold no shared state and call nothing. A DataContractSerializer-style serializer
 * maps them using the names given in each DataMember attribute, and every such name equals its
 * property name. Some classes also override ToString to build JSON-like text by hand. That text is
 * not produced by the serializer, so changing a DataMember name does not change it.
 */
using System.Runtime.Serialization;

namespace EvmeVia.Hardware
{
    [DataContract]
    public class EthTopasBoardLimitSwitchStatus
    {
        [DataMember(Name = "Logical")]
        public int Logical { get; set; }
        [DataMember(Name = "Physical")]
        public int Physical { get; set; }
        [DataMember(Name = "Inverted")]
        public int Inverted { get; set; }
        [DataMember(Name = "Enabled")]
        public int Enabled { get; set; }
        [DataMember(Name = "Swapped")]
        public int Swapped { get; set; }

        /// <summary>
        /// The object is built by plain string concatenation with no escaping. Each int is written
        /// with its default formatting.
        /// </summary>
        public override string ToString()
        {
            return "{" +
            $"\"Logical\":{Logical}," +
            $"\"Pysical\":{Physical}," +
            $"\"Inverted\":{Inverted}," +
            $"\"Enabled\":{Enabled}," +
            $"\"Swapped\":{Swapped}" +
            "}";
        }
    }

    /// <summary>
    /// This type and the six-switch variant below hold one int per switch, numbered from 0. Neither
    /// overrides ToString, so printing one gives only the type name.
    /// </summary>
    [DataContract]
    public class EthTopasBoardAllLimitSwitchStatus12
    {
        [DataMember(Name = "LimitSwitch0")]
        public int LimitSwitch0 { get; set; }

        [DataMember(Name = "LimitSwitch1")]
        public int LimitSwitch1 { get; set; }

        [DataMember(Name = "LimitSwitch2")]
        public int LimitSwitch2 { get; set; }

        [DataMember(Name = "LimitSwitch3")]
        public int LimitSwitch3 { get; set; }

        [DataMember(Name = "LimitSwitch4")]
        public int LimitSwitch4 { get; set; }

        [DataMember(Name = "LimitSwitch5")]
        public int LimitSwitch5 { get; set; }

        [DataMember(Name = "LimitSwitch6")]
        public int LimitSwitch6 { get; set; }

        [DataMember(Name = "LimitSwitch7")]
        public int LimitSwitch7 { get; set; }

        [DataMember(Name = "LimitSwitch8")]
        public int LimitSwitch8 { get; set; }

        [DataMember(Name = "LimitSwitch9")]
        public int LimitSwitch9 { get; set; }

        [DataMember(Name = "LimitSwitch10")]
        public int LimitSwitch10 { get; set; }

        [DataMember(Name = "LimitSwitch11")]
        public int LimitSwitch11 { get; set; }
    }

    [DataContract]
    public class EthTopasBoardAllLimitSwitchStatus6
    {
        [DataMember(Name = "LimitSwitch0")]
        public int LimitSwitch0 { get; set; }

        [DataMember(Name = "LimitSwitch1")]
        public int LimitSwitch1 { get; set; }

        [DataMember(Name = "LimitSwitch2")]
        public int LimitSwitch2 { get; set; }

        [DataMember(Name = "LimitSwitch3")]
        public int LimitSwitch3 { get; set; }

        [DataMember(Name = "LimitSwitch4")]
        public int LimitSwitch4 { get; set; }

        [DataMember(Name = "LimitSwitch5")]
        public int LimitSwitch5 { get; set; }
    }

    /// <summary>
    /// The enum is backed by ushort, with contiguous values from 0 to 18. C# allows casting any
    /// other ushort to this type. The result has no name, and its ToString is just the number, so
    /// code that switches on these values needs a default branch.
    /// </summary>
    public enum EthTopasBoardError : ushort
    {
        OK = 0,
        MESSAGE_SENT = 1,
        BAD_MOTOR_INDEX = 2,
        MOTOR_IN_MOTION = 3,
        LIMIT_SWITCH_REACHED = 4,
        NOT_HIGH_Z = 5,
        INVALID_COMMAND = 6,
        PARAMETERS_MISSING = 7,
        BAD_SHUTTER_INDEX = 8,
        INTERLOCK_OPENED = 9,
        NAME_TOO_LONG = 10,
        MOTORS_IN_STANDBY = 11,
        BAD_ADC_INDEX = 12,
        BAD_OPTO_INDEX = 13,
        CAN_INTERNAL_ERROR = 14,
        CAN_RESPONSE_ERROR = 15,
        FLASH_ERROR = 16,
        I2C_BUS_ERROR = 17,
        UNKNOWN_ERROR = 18,
    }

    /// <summary>
    /// default(EthTopasBoardInterlockStatus) is Closed, so an unset field reads as closed.
    /// The numeric values are set explicitly, so Closed stays 0 and Opened stays 1.
    /// </summary>
    public enum EthTopasBoardInterlockStatus
    {
        Closed = 0,
        Opened = 1
    }

    /// <summary>
    /// The enum has no Flags attribute, so ToString on a combined value such as 0x0003 prints the
    /// number rather than the member names. Test bits with a mask instead.
    /// </summary>
    public enum EthTopasBoardMotorStatusFlags : ushort
    {
        HiZ = 0x0001,
        BUSY = 0x0002,
        SW_F = 0x0004,
        SW_ENV = 0x0008,
        DIR = 0x0010,
        /// <summary>
        /// Unlike the single-bit members, this is a two-bit field covering bits 5 and 6. Read it
        /// with a mask and a shift. For example, with status 0x0042, the mask gives 0x0060 &amp;
        /// 0x0042 = 0x0040, and shifting right by 5 gives 2. The field can hold 0 to 3.
        /// </summary>
        MOT_STATUS = 0x0060,
        NOTPERF_CMD = 0x0080,
        WRONG_CMD = 0x0100,
        UVLO = 0x0200,
        TH_WRN = 0x0400,
        TH_SD = 0x0800,
        OCD = 0x1000,
        STEP_LOSS_A = 0x2000,
        STEP_LOSS_B = 0x4000,
        SCK_MOD = 0x8000
    };

    [DataContract]
    public class EthTopasBoardShuttersStatus
    {
        [DataMember(Name = "Shutter0")]
        public int Shutter0 { get; set; }
        [DataMember(Name = "Shutter1")]
        public int Shutter1 { get; set; }
        [DataMember(Name = "Shutter2")]
        public int Shutter2 { get; set; }
        [DataMember(Name = "Shutter3")]
        public int Shutter3 { get; set; }
        /// <summary>
        /// The braces and quotes are written by hand, and the key names repeat the property names.
        /// </summary>
        public override string ToString()
        {
            return "{" +
            $"\"Shutter0\":{Shutter0}," +
            $"\"Shutter1\":{Shutter1}," +
            $"\"Shutter2\":{Shutter2}," +
            $"\"Shutter3\":{Shutter3}" +
            "}";
        }
    }

    [DataContract]
    public class EthTopasBoardOptocouplersStatus
    {
        [DataMember(Name = "Opto0")]
        public int Opto0 { get; set; }
        [DataMember(Name = "Opto1")]
        public int Opto1 { get; set; }
        [DataMember(Name = "Opto2")]
        public int Opto2 { get; set; }
        [DataMember(Name = "Opto3")]
        public int Opto3 { get; set; }
        public override string ToString()
        {
            // These hand-written keys are upper-case, while the contract names above use Opto0 to
            // Opto3. Text from ToString therefore uses different keys from serialized output.
            return "{" +
            $"\"OPTO0\":{Opto0}," +
            $"\"OPTO1\":{Opto1}," +
            $"\"OPTO2\":{Opto2}," +
            $"\"OPTO3\":{Opto3}" +
            "}";
        }
    }

    /// <summary>
    /// Unlike the other status classes, the eight channels here are doubles rather than ints.
    /// </summary>
    [DataContract]
    public class EthTopasBoardAdcResponse
    {
        [DataMember(Name = "Adc0")]
        public double Adc0 { get; set; }
        [DataMember(Name = "Adc1")]
        public double Adc1 { get; set; }
        [DataMember(Name = "Adc2")]
        public double Adc2 { get; set; }
        [DataMember(Name = "Adc3")]
        public double Adc3 { get; set; }
        [DataMember(Name = "Adc4")]
        public double Adc4 { get; set; }
        [DataMember(Name = "Adc5")]
        public double Adc5 { get; set; }
        [DataMember(Name = "Adc6")]
        public double Adc6 { get; set; }
        [DataMember(Name = "Adc7")]
        public double Adc7 { get; set; }

        public override string ToString()
        {
            // Interpolating a double uses the thread's current culture. The decimal separator in
            // this text therefore follows that setting, and a comma separator would mix with the
            // commas between entries.
            return "{" +
                $"\"Adc0\":{Adc0}," +
                $"\"Adc1\":{Adc1}," +
                $"\"Adc2\":{Adc2}," +
                $"\"Adc3\":{Adc3}," +
                $"\"Adc4\":{Adc4}," +
                $"\"Adc5\":{Adc5}," +
                $"\"Adc6\":{Adc6}," +
                $"\"Adc7\":{Adc7}" +
                "}";
        }
    }

}
