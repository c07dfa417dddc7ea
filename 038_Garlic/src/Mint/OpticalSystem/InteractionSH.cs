using System;
using System.Collections.Generic;
using System.Linq;
using WinTopas3Curves;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Interaction strings: one part per device joined by "-", the last device's part first and
    /// device 0's part last. "NON" marks a device the chain passes through unchanged; a "@" or "*"
    /// part stands for any part, and "*" alone for any interaction.
    /// </summary>
    public static class InteractionSH
    {
        public const string Non = "NON";
        public const string Idl = "IDL";

        private const char Separator = '-';
        private const string AnyPart = "@";
        private const string Star = "*";

        public static List<string> SplitFullInteraction(this string interaction)
        {
            return (interaction ?? "").Split(Separator).Select(d => d.Trim()).ToList();
        }

        public static string JointInteractions(IEnumerable<string> interactions)
        {
            return string.Join(Separator.ToString(), interactions);
        }

        /// <summary>
        /// The index of the last device that takes part: leading "NON" parts do not count.
        /// </summary>
        public static int CalculateDeviceIndex(this string interaction)
        {
            return InteractionStringHelper.CalculateDeviceIndex(Normalize(interaction));
        }

        public static bool IsInteractionStar(string interaction)
        {
            return (interaction ?? "").Trim() == Star;
        }

        /// <summary>
        /// Drops the leading "NON" parts and then the first real device's part: "GDDMIN-SH-SIG"
        /// gives "SH-SIG".
        /// </summary>
        public static string ShortenInteractionByOneRealOpticalDevice(this string interaction)
        {
            List<string> parts = interaction.SplitFullInteraction();
            List<string> rest = parts.SkipWhile(IsNon).Skip(1).ToList();
            return JointInteractions(rest);
        }

        /// <summary>
        /// Whether a concrete interaction fits a pattern (an interaction type that may hold "@" or
        /// "*" parts). Parts are compared from device 0 upwards, case ignored; the shorter string
        /// counts as "NON" for the devices it does not name.
        /// </summary>
        public static bool DoesExpandedInteractionMatch(this string pattern, string interaction)
        {
            if (IsInteractionStar(pattern))
            {
                return true;
            }
            List<string> patternParts = pattern.SplitFullInteraction();
            List<string> interactionParts = interaction.SplitFullInteraction();
            int count = Math.Max(patternParts.Count, interactionParts.Count);
            for (int i = 0; i < count; i++)
            {
                string patternPart = PartFromDeviceZero(patternParts, i);
                string interactionPart = PartFromDeviceZero(interactionParts, i);
                if (patternPart == AnyPart || patternPart == Star)
                {
                    continue;
                }
                if (!string.Equals(patternPart, interactionPart, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The interaction as device deviceIndex sees it: its part and those of the devices below,
        /// padded with "NON" when the interaction names fewer devices.
        /// </summary>
        internal static string ShrinkForSpecificDevice(string interaction, int deviceIndex)
        {
            return InteractionStringHelper.ShrinkForSpecificDevice(Normalize(interaction), deviceIndex);
        }

        internal static bool IsNon(string part)
        {
            return string.Equals(part, Non, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string interaction)
        {
            return JointInteractions(interaction.SplitFullInteraction().Select(d => IsNon(d) ? Non : d));
        }

        private static string PartFromDeviceZero(List<string> parts, int deviceIndex)
        {
            int position = parts.Count - 1 - deviceIndex;
            return position >= 0 ? parts[position] : Non;
        }
    }
}
