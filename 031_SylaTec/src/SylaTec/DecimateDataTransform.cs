using MessagePack;

namespace SylaTec
{
    [MessagePackObject]
    public class DecimateDataTransform
    {
        [Key(0)]
        public bool IsEnabled { get; set; }

        [Key(1)]
        public bool IsExplicit { get; set; }

        [Key(2)]
        public DataSparsingMode SparsingMode { get; set; }

        [Key(3)]
        public int SparsingRatio { get; set; } = 1;

        /// <summary>
        /// A ratio of 1 keeps every sample, so only a larger ratio thins the data.
        /// </summary>
        [IgnoreMember]
        public bool IsEffectivelyEnabled => IsEnabled && SparsingRatio > 1;
    }
}
