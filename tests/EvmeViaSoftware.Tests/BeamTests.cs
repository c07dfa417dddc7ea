/*
 * Checks the beam profiling code on synthetic Gaussian beams built in memory. ISO and Gauss modes
 * run through GetBeamParameters, IterativeIso runs directly on tilted, off-centre and empty
 * images, and the mass-centre calculator is checked for centres, widths, cuts and edge cases.
 */
using System;
using System.Linq;
using EvmeVia.Software;
using Xunit;
using Mode = EvmeVia.Software.BeamProfiling.BeamProfilingMode;

public class BeamTests
{
    // 64 x 80 image, peak 200 at the column and row (40.3 and 30.7 unless given); sigma 8 along an axis at phi from the rows, across (4 unless given) across it.
    static double[,] Beam(double phi, double across = 4, double column = 40.3, double row = 30.7)
    {
        // Rows 64 by columns 80, to match BeamProfiling(80, 64) as width then height.
        var m = new double[64, 80];
        for (int r = 0; r < 64; r++)
            for (int c = 0; c < 80; c++)
            {
                double dx = c - column, dy = r - row;
                // u runs along the axis tilted by phi and v across it. With phi 0, u is dx and v
                // is dy.
                double u = dx * Math.Cos(phi) + dy * Math.Sin(phi), v = dy * Math.Cos(phi) - dx * Math.Sin(phi);
                // 128 is 2 * 8², giving sigma 8 along the axis.
                m[r, c] = 200 * Math.Exp(-u * u / 128 - v * v / (2 * across * across));
            }
        return m;
    }

    [Theory]
    [InlineData(Mode.Iso, 0.15, 4)]
    [InlineData(Mode.Gauss, 0.001, 4)]
    [InlineData(Mode.Gauss, 0.001, 8)]
    public void BeamProfile(Mode mode, double tolerance, double across)
    {
        var m = Beam(0, across);
        var histogram = new int[256];
        // Rounded values run from 0 to 200, so they fit the 256 bins.
        foreach (var v in m) histogram[(int)Math.Round(v)]++;
        var profiling = new BeamProfiling(80, 64);
        // Two passes on one instance must agree, so state left by the first call must not change
        // the second.
        for (int i = 0; i < 2; i++)
        {
            // The argument type depends on the mode. The cast to object gives both branches of the
            // conditional a common type.
            var p = profiling.GetBeamParameters(mode, mode == Mode.Iso
                ? new BeamProfiling.IsoBeamProfilingArguments { Matrix = m, Histogram = histogram }
                : (object)new BeamProfiling.GaussBeamProfilingArguments { Matrix = m, Histogram = histogram });
            Assert.Equal(40.3, p.MeanX, tolerance);
            Assert.Equal(30.7, p.MeanY, tolerance);
            Assert.Equal(8, p.SigmaPrimary, tolerance);
            Assert.Equal(across, p.SigmaSecondary, tolerance);
        }
    }

    [Fact]
    public void IsoWidthsOfTiltedBeam()
    {
        // A null histogram is accepted.
        var p = new BeamProfiling(80, 64).IterativeIso(Beam(Math.PI / 6), null);
        Assert.Equal(Math.PI / 6, p.Phi, 0.01);
        Assert.Equal(8, p.SigmaPrimary, 0.25);
        Assert.Equal(4, p.SigmaSecondary, 0.1);
    }

    [Fact]
    public void FitOfABeamAwayFromTheDiagonalMakesSense()
    {
        var profiling = new BeamProfiling(80, 64);
        // Column 68 and row 12 put the peak near the right and top edges, so the beam's tail is
        // cut off.
        Assert.True(profiling.ParametersMakeSense(profiling.IterativeIso(Beam(0, 4, 68, 12), null)));
    }

    [Fact]
    public void IsoOfEmptyImage()
    {
        // An all-zero image yields zeros, not NaN.
        var p = new BeamProfiling(80, 64).IterativeIso(new double[64, 80], null);
        Assert.Equal(new double[] { 0, 0, 0 }, new[] { p.MeanX, p.MeanY, p.SigmaPrimary });
    }

    [Fact]
    public void MassCentreAndWidth()
    {
        var m = Beam(0);
        var data = new int[64, 80];
        for (int r = 0; r < 64; r++)
            for (int c = 0; c < 80; c++)
                data[r, c] = (int)Math.Round(m[r, c]);
        // Level 0.5 makes the widths full widths at half maximum: 2.3548 * 8 ≈ 18.84 and 2.3548 *
        // 4 ≈ 9.42.
        var result = new BeamMassCenterCalculator().CalculateMassCenterAndWidth(data, 0.5);
        Assert.Equal(40.3, result.CenterX, 0.01);
        Assert.Equal(30.7, result.CenterY, 0.01);
        Assert.Equal(8 * 2.3548, result.WidthX, 0.1);
        Assert.Equal(4 * 2.3548, result.WidthY, 0.1);
        // The cut along x near the centre row peaks close to 200 at column 40.
        Assert.Equal(200, result.CutX[40], 10.0);
    }

    [Fact]
    public void MassCentreOfEdgeCases()
    {
        var calculator = new BeamMassCenterCalculator();
        // An all-zero 8 x 10 image gives CenterX 5, half of the 10 columns.
        Assert.Equal(5, calculator.CalculateMassCenterAndWidth(new int[8, 10], 0.5).CenterX);
        var corner = new int[8, 10];
        corner[0, 0] = 9;
        // A single lit pixel at (0, 0) puts the centre at 0.
        Assert.Equal(0, calculator.CalculateMassCenterAndWidth(corner, 0.5).CenterX);
        // A level of 1 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => calculator.CalculateMassCenterAndWidth(corner, 1));
    }
}
