using System;
using System.Linq;

namespace EvmeVia.Abstractions
{
    /// <summary>
    /// A CAN data frame: its identifier and up to eight data bytes.
    /// </summary>
    public class CanFrame
    {
        public int Id { get; }
        public byte[] Data { get; }

        public CanFrame(int id, byte[] data)
        {
            if (data == null || data.Length > 8)
                throw new ArgumentException("A CAN frame carries up to 8 data bytes.", nameof(data));
            Id = id;
            Data = data;
        }

        public override string ToString() => Id + ": " + string.Join(" ", Data.Select(d => d.ToString("X2")));
    }
}
