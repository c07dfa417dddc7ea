// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: a quadrant board (two four-quadrant beam position detectors) on the CAN bus of one
// motor board, reached through the motor-board pass-through. The beam on each detector follows
// two mirror motors: x = MillimetresPerUnit * (X motor's position - its centre), in the motor's
// units, and y likewise; the quadrants see a Gaussian spot there, as bright as the laser's output
// through the main shutter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DeviceServer
{
    /// <summary>
    /// The settings file that puts a quadrant board on a motor board, e.g.
    /// {"BoardIndex": 3, "MirrorMotors": [5, 6, 7, 8]}.
    /// </summary>
    public class QuadrantBoardSettings
    {
        public const string FileName = "QuadrantBoard.json";

        /// <summary>
        /// The pass-through's board index of the motor board the quadrant board is on.
        /// </summary>
        public int BoardIndex { get; set; }

        /// <summary>
        /// 0x180, the client's first quadrant board.
        /// </summary>
        public int CanId { get; set; } = 0x180;

        /// <summary>
        /// The X and the Y motor of detector 0, then those of detector 1; a detector without its
        /// two motors sees no beam.
        /// </summary>
        public List<int> MirrorMotors { get; set; } = new List<int>();

        /// <summary>
        /// Where each mirror motor, in the order of MirrorMotors, puts the beam on its detector's
        /// centre, in the motor's units; the middle of the motor's range when not given.
        /// </summary>
        public List<double> CentresInUnits { get; set; } = new List<double>();

        public double MillimetresPerUnit { get; set; } = 0.1;
    }

    /// <summary>
    /// One frame goes out and its answer comes back in one pass-through command:
    /// "CAN_SEND &lt;id&gt; &lt;byte&gt; ... &lt;byte&gt;" (any first word beginning with CAN), the id and up
    /// to 8 data bytes in hexadecimal ("0x" allowed), missing bytes taken as 0. The reply is the
    /// motor board's error code and the answer frame in the same notation, always 8 bytes:
    /// "0 180 43 01 02 00 00 00 20 41"; "15" (CAN_RESPONSE_ERROR) when no node has the id, "7"
    /// (PARAMETERS_MISSING) without an id, "6" (INVALID_COMMAND) when a number does not read or
    /// there are more than 8 bytes.
    ///
    /// The data bytes are a CANopen expedited SDO, little-endian: byte 0 the command, bytes 1-2
    /// the register, byte 3 the subindex (0 for a register without), bytes 4-7 the value, an
    /// Int32 or an IEEE single as the register holds. Read: 40 → 43 with the value. Write: 23
    /// (any 2x) with the value → 60. Refused: 80 with the abort code as value: 06020000 no such
    /// register, 06090011 no such subindex, 06010002 read-only, 05040001 unknown command. The
    /// answer comes from the same id.
    ///
    /// Registers: 0x2 hardware version (Int32, 1); 0x101 trigger source (Int32, 1 internal,
    /// other values external; 1 at start); 0x203 external trigger delay (single, µs); 0x204
    /// external trigger frequency (single, Hz: the pump laser's repetition rate while it emits,
    /// else 0); 0x201 last, 0x206 batch-averaged and 0x207 sampled quadrant voltages (single,
    /// subindex 0-2 detector 0's X, Y and sum, 3-5 detector 1's; read-only); 0x208 (Int32) takes
    /// 1 to sample the voltages into 0x207 and reads 0.
    /// </summary>
    public class QuadrantBoard
    {
        public const int HardwareVersion = 1;
        public const double DetectorSizeMm = 10;
        public const double SpotRadiusMm = 1;
        public const double FullSignalVolts = 10;
        public const double DarkSignalVolts = 0.01;

        /// <summary>
        /// With the external trigger, the signal is full at this delay and falls off as a
        /// Gaussian of TriggerDelayWidthMicroseconds around it.
        /// </summary>
        public const double OptimalTriggerDelayMicroseconds = 42;
        public const double TriggerDelayWidthMicroseconds = 2;

        private const int RegisterHardwareVersion = 0x2;
        private const int RegisterTriggerSource = 0x101;
        private const int RegisterVoltagesLast = 0x201;
        private const int RegisterExternalTriggerDelay = 0x203;
        private const int RegisterExternalTriggerFrequency = 0x204;
        private const int RegisterVoltagesBatchAveraged = 0x206;
        private const int RegisterVoltagesSampled = 0x207;
        private const int RegisterPerformSampling = 0x208;

        private const byte ReadRequest = 0x40;
        private const byte ReadAnswer = 0x43;
        private const byte WriteAnswer = 0x60;
        private const byte Abort = 0x80;
        private const uint AbortNoSuchRegister = 0x06020000;
        private const uint AbortNoSuchSubindex = 0x06090011;
        private const uint AbortReadOnly = 0x06010002;
        private const uint AbortUnknownCommand = 0x05040001;

        private const string BoardOk = "0";
        private const string BoardInvalidCommand = "6";
        private const string BoardParametersMissing = "7";
        private const string BoardCanResponseError = "15";

        private readonly QuadrantBoardSettings settings;
        private readonly DeviceState device;
        private int triggerSource = 1;
        private float triggerDelay;
        private float[] sampled = new float[6];

        public QuadrantBoard(QuadrantBoardSettings settings, DeviceState device)
        {
            this.settings = settings;
            this.device = device;
        }

        public int BoardIndex => settings.BoardIndex;

        public static bool IsCanCommand(string command)
        {
            return command.TrimStart().StartsWith("CAN", StringComparison.OrdinalIgnoreCase);
        }

        public string Execute(string command)
        {
            var words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
                return BoardParametersMissing;
            var numbers = words.Skip(1).Select(ParseHex).ToList();
            if (numbers.Any(d => d == null) || numbers.Count > 9 || numbers.Skip(1).Any(d => d < 0 || d > 0xFF))
                return BoardInvalidCommand;
            var id = numbers[0].Value;
            if (id != settings.CanId)
                return BoardCanResponseError;
            var data = new byte[8];
            for (var i = 1; i < numbers.Count; i++)
                data[i - 1] = (byte)numbers[i].Value;
            return BoardOk + " " + id.ToString("X3") + " " + string.Join(" ", Answer(data).Select(d => d.ToString("X2")));
        }

        private static int? ParseHex(string word)
        {
            var digits = word.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? word.Substring(2) : word;
            return int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        private byte[] Answer(byte[] request)
        {
            var register = request[1] | (request[2] << 8);
            var subindex = request[3];
            uint abort;
            if (request[0] == ReadRequest)
            {
                abort = Read(register, subindex, out var value);
                if (abort == 0)
                    return Frame(ReadAnswer, request, value);
            }
            else if ((request[0] & 0xE0) == 0x20)
            {
                abort = Write(register, subindex, request.Skip(4).ToArray());
                if (abort == 0)
                    return Frame(WriteAnswer, request, new byte[4]);
            }
            else
            {
                abort = AbortUnknownCommand;
            }
            return Frame(Abort, request, BitConverter.GetBytes(abort));
        }

        private static byte[] Frame(byte command, byte[] request, byte[] value)
        {
            return new[] { command, request[1], request[2], request[3] }.Concat(value).ToArray();
        }

        private uint Read(int register, int subindex, out byte[] value)
        {
            value = null;
            switch (register)
            {
                case RegisterVoltagesLast:
                case RegisterVoltagesBatchAveraged:
                case RegisterVoltagesSampled:
                    if (subindex > 5)
                        return AbortNoSuchSubindex;
                    value = BitConverter.GetBytes(register == RegisterVoltagesSampled ? sampled[subindex] : Voltages()[subindex]);
                    return 0;
                case RegisterHardwareVersion:
                case RegisterTriggerSource:
                case RegisterExternalTriggerDelay:
                case RegisterExternalTriggerFrequency:
                case RegisterPerformSampling:
                    if (subindex != 0)
                        return AbortNoSuchSubindex;
                    break;
                default:
                    return AbortNoSuchRegister;
            }
            switch (register)
            {
                case RegisterHardwareVersion:
                    value = BitConverter.GetBytes(HardwareVersion);
                    break;
                case RegisterTriggerSource:
                    value = BitConverter.GetBytes(triggerSource);
                    break;
                case RegisterExternalTriggerDelay:
                    value = BitConverter.GetBytes(triggerDelay);
                    break;
                case RegisterExternalTriggerFrequency:
                    value = BitConverter.GetBytes((float)(device.Laser.IsEmitting ? device.Laser.State.RepetitionRate * 1000 : 0));
                    break;
                default:
                    value = BitConverter.GetBytes(0);
                    break;
            }
            return 0;
        }

        private uint Write(int register, int subindex, byte[] value)
        {
            switch (register)
            {
                case RegisterTriggerSource:
                case RegisterExternalTriggerDelay:
                case RegisterPerformSampling:
                    if (subindex != 0)
                        return AbortNoSuchSubindex;
                    break;
                case RegisterHardwareVersion:
                case RegisterVoltagesLast:
                case RegisterExternalTriggerFrequency:
                case RegisterVoltagesBatchAveraged:
                case RegisterVoltagesSampled:
                    return AbortReadOnly;
                default:
                    return AbortNoSuchRegister;
            }
            switch (register)
            {
                case RegisterTriggerSource:
                    triggerSource = BitConverter.ToInt32(value, 0);
                    break;
                case RegisterExternalTriggerDelay:
                    triggerDelay = BitConverter.ToSingle(value, 0);
                    break;
                default:
                    if (BitConverter.ToInt32(value, 0) == 1)
                        sampled = Voltages();
                    break;
            }
            return 0;
        }

        /// <summary>
        /// X (right minus left), Y (top minus bottom) and the sum of the four quadrants of
        /// detector 0, then of detector 1. Each detector is DetectorSizeMm square, split at its
        /// centre; the dark signal is added to the sum.
        /// </summary>
        private float[] Voltages()
        {
            var power = FullSignalVolts * (device.FindShutter(0).IsShutterOpen ? device.LaserOutputFraction : 0) * TriggerFraction();
            var voltages = new float[6];
            for (var detector = 0; detector < 2; detector++)
            {
                var sum = DarkSignalVolts;
                if (settings.MirrorMotors.Count >= 2 * detector + 2)
                {
                    var (right, left) = Halves(BeamPosition(2 * detector));
                    var (top, bottom) = Halves(BeamPosition(2 * detector + 1));
                    voltages[3 * detector] = (float)(power * (right - left) * (top + bottom));
                    voltages[3 * detector + 1] = (float)(power * (top - bottom) * (right + left));
                    sum += power * (right + left) * (top + bottom);
                }
                voltages[3 * detector + 2] = (float)sum;
            }
            return voltages;
        }

        private double TriggerFraction()
        {
            if (triggerSource == 1)
                return 1;
            var off = (triggerDelay - OptimalTriggerDelayMicroseconds) / TriggerDelayWidthMicroseconds;
            return Math.Exp(-off * off / 2);
        }

        /// <summary>
        /// In mm from the detector's centre, along the axis the mirror motor moves the beam.
        /// </summary>
        private double BeamPosition(int mirrorMotor)
        {
            var motor = device.FindMotor(settings.MirrorMotors[mirrorMotor]);
            var centre = settings.CentresInUnits.Count > mirrorMotor ? settings.CentresInUnits[mirrorMotor] : motor.ToUnits(motor.Configuration.MaximalPosition / 2.0);
            return settings.MillimetresPerUnit * (motor.ToUnits(motor.Position) - centre);
        }

        /// <summary>
        /// The parts of the spot that fall on the detector's positive and negative half along one
        /// axis.
        /// </summary>
        private static (double Positive, double Negative) Halves(double position)
        {
            var half = DetectorSizeMm / 2;
            var atCentre = Normal(-position / SpotRadiusMm);
            return (Normal((half - position) / SpotRadiusMm) - atCentre, atCentre - Normal((-half - position) / SpotRadiusMm));
        }

        /// <summary>
        /// The standard normal distribution function, through Abramowitz and Stegun's 7.1.26 for
        /// erf (error below 1.5e-7).
        /// </summary>
        private static double Normal(double z)
        {
            var x = Math.Abs(z) / Math.Sqrt(2);
            var t = 1 / (1 + 0.3275911 * x);
            var erf = 1 - t * (0.254829592 + t * (-0.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429)))) * Math.Exp(-x * x);
            return 0.5 * (1 + Math.Sign(z) * erf);
        }
    }
}
