using MessagePack;
using System;

namespace SyviMex
{
    /// <summary>
    /// One point cloud of a 4D folder, stored as an LZ4 MessagePack file: for each point its X, Y and Z
    /// and the value measured there.
    /// </summary>
    [MessagePackObject]
    public class Measurement4D : IHaveTime
    {
        [Key(0)]
        public DateTime time { get; set; }
        [Key(1)]
        public double[] X { get; set; } = new double[0];
        [Key(2)]
        public double[] Y { get; set; } = new double[0];
        [Key(3)]
        public double[] Z { get; set; } = new double[0];
        [Key(4)]
        public double[] Values { get; set; } = new double[0];
    }
}
