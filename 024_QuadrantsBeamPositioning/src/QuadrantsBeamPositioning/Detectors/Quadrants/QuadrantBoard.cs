/*
 * Wraps one quadrant detector board reached over a CAN provider by its CAN id. It exposes typed
 * get and set calls on numbered registers. Reads return null when the provider reports failure in
 * Item1 of its result, and otherwise return Item2. Voltage triples for two channels are read as
 * consecutive subindices of one register, and the chosen register sets which kind of voltage
 * reading is returned.
 */
using System;
using BeamPositioning.Models;
using EvmeVia.Abstractions;

namespace QuadrantsBeamPositioning.Detectors.Quadrants
{
    public class QuadrantBoard
    {
        /// <summary>
        /// Worked value: 0x10 &lt;&lt; 3 is 0x80, which 0x180 already contains, so this is 0x180
        /// (384). The second board ORs in 8, giving 0x188 (392).
        /// </summary>
        public static int FirstQuadrantBoardBaseID => 0x180 | (0x10 << 3);
        public static int SecondQuadrantBoardBaseID => 0x180 | (0x10 << 3) | 8;

        /// <summary>
        /// The numeric values match the literal register numbers passed in the methods below.
        /// </summary>
        public enum Registers
        {
            HardwareVersion = 0x2,
            FirmawareVersion = 0x3,
            TriggerSource = 0x101,
            QuadrantVoltagesLast = 0x201,
            InternalTriggerFrequency = 0x202,
            ExternalTriggerDelay = 0x203,
            ExternalTriggerFrequency = 0x204,
            ADCTriggerFrequeuncy = 0x205,

            QuadrantVoltagesBatchAveraged = 0x206,
            QuadrantVoltagesSampled = 0x207,
            PerformQuadrantVoltagesSampling = 0x208,
            ShotsToAverageForSampling = 0x209,

            BootFlag = 0x301,
            SystemReset = 0x302
        }



        /// <summary>
        /// The CAN id is used as the address in every register call on this board.
        /// </summary>
        public int CanId { get; }
        private ILepreCanProvider Can { get; }


        public QuadrantBoard(int canId, ILepreCanProvider provider)
        {
            CanId = canId;
            Can = provider;
        }

        /// <summary>
        /// Writes 1 for internal and 0 for external to register 0x101.
        /// </summary>
        public void SetTriggerSource(bool useInternal) => Can.SetRegisterAndWaitForResponseAsInteger(CanId, 0x101, null, useInternal ? 1 : 0);
        public bool? GetIsTriggerInternal()
        {
            var retVal = Can.GetRegisterAsInt(CanId, 0x101, null);
            if (!retVal.Item1)
            {
                return null;
            }
            // Any value other than 1 is reported as external.
            return retVal.Item2 == 1;
        }

        public float? GetHardwareVersion()
        {
            var res = Can.GetRegisterAsInt(CanId, 2, null);
            if (!res.Item1)
            {
                return null;
            }
            // The integer register value is widened to float.
            return res.Item2;
        }
        /// <summary>
        /// The delay is sent as a float, in microseconds.
        /// </summary>
        public void SetExternalTriggerDelay(float delayInMicroSeconds) => Can.SetRegisterAndWaitForResponseAsFloat(CanId, 0x203, null, delayInMicroSeconds);
        public float? GetExternalTriggerDelay()
        {
            var retVal = Can.GetRegisterAsFloat(CanId, 0x203, null);
            if (!retVal.Item1)
            {
                return null;
            }
            return retVal.Item2;
        }
        public float? GetExternalTriggerFrequency()
        {
            var retVal = Can.GetRegisterAsFloat(CanId, 0x204, null);
            if (!retVal.Item1)
            {
                return null;
            }
            return retVal.Item2;
        }

        public void StartSamplingVoltages() => Can.SetRegisterAndWaitForResponseAsInteger(CanId, 0x208, null, 1);

        /// <summary>
        /// Each channel index selects three consecutive subindices, read in the order X, Y,
        /// Intensity. For example, index 1 with BatchAveraged reads register 0x206 at subindices 3,
        /// 4 and 5. Any index outside 0–1 throws before any bus access.
        /// </summary>
        public BeamPosition TryReadVoltages(int index, VoltagesKind kind)
        {
            if (index < 0 || index > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            int firstRegister;
            switch (kind)
            {
                case VoltagesKind.Last:
                    firstRegister = 0x201;
                    break;
                case VoltagesKind.BatchAveraged:
                    firstRegister = 0x206;
                    break;
                case VoltagesKind.Sampled:
                    firstRegister = 0x207;
                    break;
                default:
                    throw new NotImplementedException();
            }
            var offset = index * 3;
            // If the first read fails, the method returns at once and skips the other two reads.
            var ret1 = Can.GetRegisterAsFloat(CanId, firstRegister, offset + 0);
            if (!ret1.Item1)
            {
                return null;
            }

            var ret2 = Can.GetRegisterAsFloat(CanId, firstRegister, offset + 1);
            var ret3 = Can.GetRegisterAsFloat(CanId, firstRegister, offset + 2);

            // A failure of any single read makes the whole position null, so a partial triple is
            // never returned.
            if (!ret1.Item1 || !ret2.Item1 || !ret3.Item1)
            {
                return null;
            }

            return new BeamPosition {
                X = ret1.Item2,
                Y = ret2.Item2,
                Intensity = ret3.Item2
            };
        }

        public enum VoltagesKind
        {
            Last,
            BatchAveraged,
            Sampled
        }
    }
}
