/*
 * Validates a separation configuration before use and checks image files on disk against fixed
 * limits. CheckSanity walks every separation device. It collects errors for duplicate indexes and
 * empty ranges, and warnings for overlapping points and missing images. CheckPoints does the
 * pairwise overlap scan that motor curves and messengers share. CheckImagesSize checks each file,
 * with ReadImageSize parsing the PNG, BMP or JPEG header by hand through BigEndian. Both report
 * through SanityCheckItem, whose second argument marks an error (true) or a warning (false);
 * faulty data is reported, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;

namespace Mint.Configuration
{
    /// <summary>
    /// Looks for faults in a separation configuration and in the images its messengers show.
    /// </summary>
    public class SeparationConfigurationChecker
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes; a file of exactly that length passes, since the check
        /// below uses a strict greater-than.
        /// </summary>
        public const long MaxImageFileSizeInBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Width and height are limited separately, so a 1080x1920 image fails on height although
        /// it has the same pixel count as 1920x1080.
        /// </summary>
        public const int MaxImageWidth = 1920;
        public const int MaxImageHeight = 1080;

        /// <summary>
        /// Errors: two separation devices with one index, a motor set by more than one curve, a
        /// point with an empty wavelength range. Warnings: points of one curve or messenger whose
        /// ranges overlap (more than at an end) for the same interactions (only the first is
        /// used), and messenger points without an image or with one that is not among
        /// availableImages (not checked when it is null).
        /// </summary>
        public SanityCheckResultClass CheckSanity(SeparationDevicesConfiguration configuration, IEnumerable<string> availableImages)
        {
            var items = new List<SanityCheckItem>();
            // Materialized once so each per-point Contains does not re-enumerate the source; a
            // null argument stays null, which switches the image-presence check off.
            List<string> images = availableImages?.ToList();

            // Grouping on Index gives one item per duplicated value: three devices with index 2
            // yield the single text "3 separation devices have index 2.", not one per pair.
            foreach (var sameIndex in configuration.SeparationDevices.GroupBy(d => d.Index).Where(d => d.Count() > 1))
            {
                items.Add(new SanityCheckItem($"{sameIndex.Count()} separation devices have index {sameIndex.Key}.", true));
            }
            // AllMotorCurves is grouped on the curve Index, which the owner text below treats as
            // the motor number, so two curves anywhere that drive the same motor collide.
            foreach (var sameMotor in configuration.AllMotorCurves.GroupBy(d => d.Index).Where(d => d.Count() > 1))
            {
                items.Add(new SanityCheckItem($"Motor {sameMotor.Key} is set by {sameMotor.Count()} separation curves.", true));
            }

            foreach (SeparationDevice device in configuration.SeparationDevices)
            {
                foreach (SeparationMotorPositionCurve curve in device.MotorPositionCurves)
                {
                    string owner = $"Separation device {device.Index}, motor {curve.Index}";
                    // Points are reduced to (range, interaction) pairs so motor curves and
                    // messengers share one overlap check; list order is kept, because CheckPoints
                    // reports the earlier point as the one used.
                    CheckPoints(items, owner, curve.Points.Select(d => Tuple.Create(d.Input, d.InteractionType)).ToList());
                }
                foreach (SeparationMessenger messenger in device.Messengers)
                {
                    string owner = $"Separation device {device.Index}, messenger {messenger.Index}";
                    CheckPoints(items, owner, messenger.Points.Select(d => Tuple.Create(d.Input, d.Interaction)).ToList());
                    // A blank image name and a name absent from the device list give different
                    // warnings; the list comparison ignores case, so "Logo.PNG" matches
                    // "logo.png".
                    foreach (SeparationCurveMessagePoint point in messenger.Points)
                    {
                        if (string.IsNullOrWhiteSpace(point.Image))
                        {
                            items.Add(new SanityCheckItem($"{owner}: the point for {Describe(point.Input)} has no image.", false));
                        }
                        else if (images != null && !images.Contains(point.Image, StringComparer.OrdinalIgnoreCase))
                        {
                            items.Add(new SanityCheckItem($"{owner}: image {point.Image} is not on the device.", false));
                        }
                    }
                }
            }
            return new SanityCheckResultClass(items);
        }

        /// <summary>
        /// Checks each image file in the directory: it must exist, be a PNG, JPEG or BMP image, and
        /// not exceed the size and resolution limits. Empty when all are fine.
        /// </summary>
        public List<SanityCheckItem> CheckImagesSize(List<string> imageNames, string directory)
        {
            // Each file can add up to two items, one for byte size and one for format or
            // resolution; a missing file adds one item and is skipped.
            var items = new List<SanityCheckItem>();
            foreach (string name in imageNames)
            {
                // A null directory is treated as empty, so the name is then resolved against the
                // process's current directory.
                string path = Path.Combine(directory ?? "", name);
                if (!File.Exists(path))
                {
                    items.Add(new SanityCheckItem($"Image {name} does not exist.", true));
                    continue;
                }
                long length = new FileInfo(path).Length;
                if (length > MaxImageFileSizeInBytes)
                {
                    items.Add(new SanityCheckItem($"Image {name} has {length} bytes; at most {MaxImageFileSizeInBytes} are allowed.", true));
                }
                // The header is read even when the byte size already failed, so an oversized file
                // can report both problems.
                Tuple<int, int> size = ReadImageSize(path);
                if (size == null)
                {
                    items.Add(new SanityCheckItem($"Image {name} is not a PNG, JPEG or BMP image.", true));
                }
                else if (size.Item1 > MaxImageWidth || size.Item2 > MaxImageHeight)
                {
                    items.Add(new SanityCheckItem($"Image {name} is {size.Item1}x{size.Item2} pixels; at most {MaxImageWidth}x{MaxImageHeight} are allowed.", true));
                }
            }
            return items;
        }

        private static void CheckPoints(List<SanityCheckItem> items, string owner, List<Tuple<DoubleRange, string>> points)
        {
            // Each pair is compared once (j starts after i), so n valid points cost n(n-1)/2
            // intersection checks.
            for (int i = 0; i < points.Count; i++)
            {
                DoubleRange range = points[i].Item1;
                // An empty or null range is an error and is then skipped as the first member of a
                // pair; as the second member it is skipped by the check below, so it never
                // produces an overlap warning.
                if (range == null || range.IsEmpty)
                {
                    items.Add(new SanityCheckItem($"{owner}: point {i + 1} has an empty wavelength range.", true));
                    continue;
                }
                for (int j = i + 1; j < points.Count; j++)
                {
                    DoubleRange other = points[j].Item1;
                    // Ranges that only touch at an end are no overlap.
                    if (other == null || other.IsEmpty || range.FindIntersection(other).IsEmpty || range.FindIntersection(other).Diff <= 0)
                    {
                        continue;
                    }
                    // For example ranges 500–600 and 550–700 share 550–600, an intersection of
                    // positive width, so a warning follows only if the two interactions also
                    // overlap.
                    if (PatternsOverlap(points[i].Item2, points[j].Item2))
                    {
                        items.Add(new SanityCheckItem($"{owner}: points {i + 1} and {j + 1} overlap at {Describe(range.FindIntersection(other))}; only point {i + 1} is used there.", false));
                    }
                }
            }
        }

        /// <summary>
        /// A blank interaction acts as matching everything; otherwise the match is tried in both
        /// directions, so the result does not depend on argument order.
        /// </summary>
        private static bool PatternsOverlap(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return true;
            }
            return first.DoesExpandedInteractionMatch(second) || second.DoesExpandedInteractionMatch(first);
        }

        private static string Describe(DoubleRange range)
        {
            // Only used in messages, giving text such as "500 to 600 nm".
            return range == null ? "no range" : $"{range.From} to {range.To} nm";
        }

        /// <summary>
        /// Width and height from the file header; null for other formats.
        /// </summary>
        private static Tuple<int, int> ReadImageSize(string path)
        {
            // The whole file is loaded although only the header bytes are examined.
            byte[] data = File.ReadAllBytes(path);
            // PNG: after the 8-byte signature and the IHDR chunk header, width and height are
            // 4-byte big-endian values at offsets 16 and 20, so 24 bytes are needed to read both.
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                return Tuple.Create(BigEndian(data, 16, 4), BigEndian(data, 20, 4));
            }
            if (data.Length >= 26 && data[0] == 'B' && data[1] == 'M')
            {
                // BMP: width and height are 32-bit values at offsets 18 and 22 read by
                // BitConverter in machine byte order; the height is made positive because top-down
                // bitmaps store it negative.
                return Tuple.Create(BitConverter.ToInt32(data, 18), Math.Abs(BitConverter.ToInt32(data, 22)));
            }
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                // JPEG: segments follow the start-of-image marker, each being 0xFF, a marker byte
                // and a 2-byte big-endian length that counts itself but not the marker, so the
                // next segment starts at position + 2 + length.
                int position = 2;
                // Requiring ten bytes from position keeps the frame header fields at position + 5
                // to + 8 inside the array.
                while (position + 9 < data.Length)
                {
                    if (data[position] != 0xFF)
                    {
                        // A byte other than 0xFF where a marker should start means the layout is
                        // not followed, so the file counts as not an image.
                        return null;
                    }
                    byte marker = data[position + 1];
                    // Frame header markers lie in 0xC0..0xCF except 0xC4, 0xC8 and 0xCC, which the
                    // JPEG standard uses for other segment kinds.
                    bool isStartOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (isStartOfFrame)
                    {
                        // A frame header stores height (at + 5) before width (at + 7), so the
                        // values are swapped to return width first.
                        return Tuple.Create(BigEndian(data, position + 7, 2), BigEndian(data, position + 5, 2));
                    }
                    position += 2 + BigEndian(data, position + 2, 2);
                }
            }
            return null;
        }

        /// <summary>
        /// Combines count bytes most significant first: bytes 0x07 0x80 give 7 * 256 + 128 = 1920.
        /// </summary>
        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }
    }
}
