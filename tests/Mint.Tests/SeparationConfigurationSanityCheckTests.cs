/*
 * Exercises the separation configuration checker against the sample separation file. The sanity
 * test first checks the untouched file, then plants one fault of each kind the checker looks for
 * and compares the full ordered list of messages; device and point numbers in those messages are
 * as the checker prints them. A second test shows that overlapping ranges are a fault only within
 * one interaction. The image test writes minimal PNG, BMP and JPEG headers to a temporary folder
 * and checks which files the size check rejects and with what message.
 */
using System;
using System.IO;
using System.Linq;
using Mint.Abstractions.Generic;
using Mint.Configuration;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using Xunit;

public class SeparationConfigurationSanityCheckTests
{
    static SeparationDevicesConfiguration Separation()
    {
        // Unlike the optical tests, this requires the file to hold exactly one configuration and
        // ignores the active GUID.
        var manager = JsonConvert.DeserializeObject<ConfigurationManager<SeparationDevicesConfiguration>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", ConfigurationFileNames.Separation)));
        return manager.GetConfigurations().Single();
    }

    [Fact]
    public void CheckSanity_ReportsTheFaultsItLooksFor()
    {
        var configuration = Separation();
        // The clean run happens before any edit, with the image the messenger uses listed as
        // present.
        var clean = new SeparationConfigurationChecker().CheckSanity(configuration, new[] { "filter.png" });
        var device = configuration.SeparationDevices[0];
        // A second device carrying index 1 with a curve for motor 7 yields both the
        // duplicate-index and the duplicate-motor errors.
        var copy = new SeparationDevice { Index = 1 };
        copy.MotorPositionCurves.Add(new SeparationMotorPositionCurve { Index = 7 });
        configuration.SeparationDevices.Add(copy);
        // Widening point 2 to 600–900 nm makes it overlap point 1 on 600–700 nm, where point 1
        // wins.
        device.MotorPositionCurves[0].Points[1].Input = new DoubleRange(600, 900);
        // A range whose start exceeds its end, 950 to 920, counts as empty, which is an error
        // rather than a warning.
        device.MotorPositionCurves[0].Points.Add(new SeparationCurveMotorPoint { Input = new DoubleRange(950, 920) });
        device.Messengers[0].Points.Add(new SeparationCurveMessagePoint { Input = new DoubleRange(950, 990), Interaction = "SH-IDL", Image = "" });

        // Only red.png is available now, so filter.png, which messenger 0 references, is reported
        // as not on the device.
        var result = new SeparationConfigurationChecker().CheckSanity(configuration, new[] { "red.png" });

        Assert.False(clean.HasWarning);
        Assert.True(result.HasError);
        // The comparison is ordered: the duplicate checks come first, then the device's curve
        // findings in point order, then its messenger findings.
        Assert.Equal(new[]
        {
            "Error: 2 separation devices have index 1.",
            "Error: Motor 7 is set by 2 separation curves.",
            "Warning: Separation device 1, motor 7: points 1 and 2 overlap at 600 to 700 nm; only point 1 is used there.",
            "Error: Separation device 1, motor 7: point 3 has an empty wavelength range.",
            "Warning: Separation device 1, messenger 0: image filter.png is not on the device.",
            "Warning: Separation device 1, messenger 0: the point for 950 to 990 nm has no image.",
        }, result.Items.Select(d => d.ToString()));
    }

    [Fact]
    public void OverlappingRangesOfDifferentInteractions_AreNoFault()
    {
        var configuration = Separation();
        var points = configuration.SeparationDevices[0].MotorPositionCurves[0].Points;
        // The same 600–900 nm range that gave a warning in the test above raises nothing once the
        // point belongs to another interaction; a null image list adds no warning either.
        points[1].Input = new DoubleRange(600, 900);
        points[1].InteractionType = "SH-IDL";

        Assert.False(new SeparationConfigurationChecker().CheckSanity(configuration, null).HasWarning);
    }

    [Fact]
    public void CheckImagesSize_ReportsMissingUnknownTooLargeAndOversizedImages()
    {
        // A GUID-named folder keeps parallel runs apart; the finally block removes it even when an
        // assertion fails.
        var directory = Path.Combine(Path.GetTempPath(), "MintImages" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            File.WriteAllBytes(Path.Combine(directory, "ok.png"), Png(800, 600));
            File.WriteAllBytes(Path.Combine(directory, "wide.png"), Png(4000, 600));
            // A negative height is how a top-down BMP stores its rows, and it must still count as
            // within bounds.
            File.WriteAllBytes(Path.Combine(directory, "ok.bmp"), Bmp(640, -480));
            File.WriteAllBytes(Path.Combine(directory, "ok.jpg"), Jpeg(1024, 768));
            // Four bytes match none of the recognised headers.
            File.WriteAllBytes(Path.Combine(directory, "notes.png"), new byte[] { 1, 2, 3, 4 });
            // A valid 100x100 header padded with the maximum size in zeros, so the file is 33
            // bytes over the limit.
            var large = Png(100, 100).Concat(new byte[SeparationConfigurationChecker.MaxImageFileSizeInBytes]).ToArray();
            File.WriteAllBytes(Path.Combine(directory, "large.png"), large);

            var checker = new SeparationConfigurationChecker();
            var fine = checker.CheckImagesSize(new[] { "ok.png", "ok.bmp", "ok.jpg" }.ToList(), directory);
            // gone.png is never written.
            var faults = checker.CheckImagesSize(new[] { "wide.png", "notes.png", "large.png", "gone.png" }.ToList(), directory);

            Assert.Empty(fine);
            // Faults come back in input order, each one an error.
            Assert.All(faults, d => Assert.True(d.IsError));
            Assert.Collection(faults,
                d => Assert.Equal("Image wide.png is 4000x600 pixels; at most 1920x1080 are allowed.", d.Description),
                d => Assert.Equal("Image notes.png is not a PNG, JPEG or BMP image.", d.Description),
                d => Assert.StartsWith("Image large.png has ", d.Description),
                d => Assert.Equal("Image gone.png does not exist.", d.Description));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Builds only the signature and the start of the IHDR chunk; width and height sit big-endian
    /// at offsets 16 and 20, as the PNG IHDR layout places them.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        BigEndian(width).CopyTo(bytes, 16);
        BigEndian(height).CopyTo(bytes, 20);
        return bytes;
    }

    /// <summary>
    /// A 54-byte bitmap header with the BM tag; width and height go at offsets 18 and 22 in machine
    /// byte order, which is little-endian on the usual platforms, as BMP stores them.
    /// </summary>
    static byte[] Bmp(int width, int height)
    {
        var bytes = new byte[54];
        bytes[0] = (byte)'B';
        bytes[1] = (byte)'M';
        BitConverter.GetBytes(width).CopyTo(bytes, 18);
        BitConverter.GetBytes(height).CopyTo(bytes, 22);
        return bytes;
    }

    static byte[] Jpeg(int width, int height)
    {
        // Start of image, an APP0 segment of 16 bytes, then a baseline start-of-frame segment.
        var bytes = new byte[2 + 18 + 19];
        bytes[0] = 0xFF;
        bytes[1] = 0xD8;
        bytes[2] = 0xFF;
        bytes[3] = 0xE0;
        bytes[5] = 16;
        // The frame marker follows the 2-byte start marker and the 18-byte APP0 segment, its
        // marker plus 16 bytes.
        int frame = 20;
        bytes[frame] = 0xFF;
        bytes[frame + 1] = 0xC0;
        bytes[frame + 3] = 17;
        bytes[frame + 4] = 8;
        // A start-of-frame segment stores height before width, each as two big-endian bytes, so
        // values above 65535 would not fit.
        bytes[frame + 5] = (byte)(height >> 8);
        bytes[frame + 6] = (byte)height;
        bytes[frame + 7] = (byte)(width >> 8);
        bytes[frame + 8] = (byte)width;
        return bytes;
    }

    /// <summary>
    /// Most significant byte first.
    /// </summary>
    static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
}
