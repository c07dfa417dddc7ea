/*
 * Checks the spectrum routines on a Gaussian sampled from 502 to 562 nm: peak and width, mass
 * centre, all-NaN input, nm/wavenumber conversion, smoothing and blinded ranges.
 */
using System;
using System.Linq;
using EvmeVia.SpectrumAlgorithms;
using Xunit;
using static EvmeVia.SpectrumAlgorithms.spectrumAlg;

public class SpectrumTests
{
    // 502..562 nm in 0.5 nm steps: a peak of 100 and 10 nm FWHM on a baseline of 5.
    static readonly double[] Wls = Enumerable.Range(0, 121).Select(i => 502 + 0.5 * i).ToArray();
    /// <summary>
    /// The 4·ln2 factor halves the height 5 nm either side of the peak, so the width at level 0.5
    /// above the baseline of 5 is 10 nm.
    /// </summary>
    static double[] Peak(double at) => Wls.Select(w => 5 + 100 * Math.Exp(-4 * Math.Log(2) * Math.Pow((w - at) / 10, 2))).ToArray();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PeakAndWidthAtLevel(bool upFromSides)
    {
        var p = calcSpectrumParams(Wls, Peak(532), 0.5, upFromSides);
        Assert.Equal(532, p.peak);
        Assert.Equal(10, p.width, 0.05);
        Assert.Equal(532, p.width_Mid, 1e-9);
        Assert.Equal(5, p.baselineLevelUsed, 1e-6);
    }

    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, double.NaN)]
    public void PeakAtAxisEnd(bool upFromSides, double width)
    {
        // At 562 nm, the last sample, only the left half of the peak is on the axis: the expected
        // width is 5 nm without upFromSides and NaN with it.
        Assert.Equal(width, calcSpectrumParams(Wls, Peak(562), 0.5, upFromSides).width, 0.05);
    }

    [Fact]
    public void MassCentre()
    {
        Assert.Equal(532, calcMassCenter(Wls, Peak(532), 0.1), 0.1);
        Assert.Equal(532, calcMassCenter(Wls, Peak(532), 0, 1000), 1e-9);
        // above the cutoff up to the last sample: the range runs to the last wavelength
        Assert.Equal(calcMassCenter(Wls, Peak(560), calcSpectrumParams(Wls, Peak(560), 0.1).width_Min, 562), calcMassCenter(Wls, Peak(560), 0.1), 1e-9);
    }

    [Fact]
    public void AllNaNSpectrum()
    {
        var nan = Wls.Select(w => double.NaN).ToArray();
        Assert.True(double.IsNaN(calcSpectrumParams(Wls, nan).peak));
        Assert.True(double.IsNaN(calcMassCenter(Wls, nan)));
    }

    [Fact]
    public void NmToWavenumberAndBack()
    {
        var cm = spectrumParams2cm(new spectrumParams { peak = 500, width_Min = 400, width_Max = 625 });
        // Each value is 1e7 / nm, for example 1e7 / 400 = 25000. The width is the difference of
        // the bounds, 25000 - 16000 = 9000, and converting back gives 625 - 400 = 225.
        Assert.Equal(new double[] { 20000, 25000, 16000, 9000 }, new[] { cm.peak, cm.width_Min, cm.width_Max, cm.width });
        var nm = spectrumParams2nm(cm);
        Assert.Equal(new double[] { 500, 400, 625, 225 }, new[] { nm.peak, nm.width_Min, nm.width_Max, nm.width });
    }

    [Fact]
    public void Smoothing()
    {
        var s = new double[] { 3, 0, 0, 3, 0 };
        // The expected values fit a three-point mean with the end samples repeated past the edges:
        // (3 + 3 + 0) / 3 = 2 first and (3 + 0 + 0) / 3 = 1 last.
        Assert.Equal(new double[] { 2, 1, 1, 1, 1 }, smoothSpectrum(s, 1));
        Assert.Same(s, smoothSpectrum(s, 0));
    }

    [Fact]
    public void BlindRanges()
    {
        var wls = new double[] { 400, 410, 420, 430 };
        var blind = new blindSpectrumRange(wls) { isEnabled = true };
        blind.addBlindRange(405, 420, true);
        blind.addBlindRange(425, 900, true);
        blind.addBlindRange(300, 400, false);
        var restored = new blindSpectrumRange(wls);
        restored.addBlindRanges(blind.getSettingsStringCollection());
        // After the settings round trip, 410 and 420 lie in 405..420 and 430 lies in 425..900, so
        // they become 0. 400 keeps its 1 because the range 300..400 was added with false.
        Assert.Equal(new double[] { 1, 0, 0, 0 }, restored.applyBlinders(new double[] { 1, 1, 1, 1 }));
    }
}
