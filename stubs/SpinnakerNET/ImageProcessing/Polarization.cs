// Stand-in for the SpinnakerNET camera SDK (a device; not served): the polarization processing of images
// from polarized sensors, whose 2 x 2 blocks hold the 90, 45, 135 and 0 degree pixels (row by row). Each
// method gives a Mono8 image: the quadrants of the four angles (quad), the block minimum (glare reduction),
// the degree and angle of linear polarization at half size or, scaled, at full size, or the Stokes
// parameters S0, S1 and S2 side by side at 1.5 times the width and half the height.
using System;

namespace SpinnakerNET.ImageProcessing
{
    public enum PolarizationSupport { POLARSUPPORT_NOT_AVAILABLE, POLARSUPPORT_YES, POLARSUPPORT_MONO_FORMAT }

    public enum PolarizationMethod
    {
        POLAR_OFF,
        POLAR_QUAD,
        POLAR_GLARE_REDUCTION,
        POLAR_DOLP,
        POLAR_AOLP,
        POLAR_DOLP_SCALED,
        POLAR_AOLP_SCALED,
        POLAR_STOKES
    }

    public class Polarization
    {
        public PolarizationSupport PolarizationSupport { get; set; } = PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE;

        public PolarizationMethod PolarizationMethod { get; set; } = PolarizationMethod.POLAR_QUAD;

        public unsafe IManagedImage GetPolarizationImage(IManagedImage sourceImage)
        {
            var mono = sourceImage.Convert(PixelFormatEnums.Mono8);
            var method = PolarizationMethod;
            if (method == PolarizationMethod.POLAR_OFF)
                return mono;

            var width = mono.Width;
            var height = mono.Height;
            uint blocksX = width / 2, blocksY = height / 2;
            uint outWidth = width, outHeight = height;
            if (method == PolarizationMethod.POLAR_GLARE_REDUCTION || method == PolarizationMethod.POLAR_DOLP || method == PolarizationMethod.POLAR_AOLP)
            {
                outWidth = (uint)(width * 0.5f);
                outHeight = (uint)(height * 0.5f);
            }
            else if (method == PolarizationMethod.POLAR_STOKES)
            {
                outWidth = (uint)(width * 1.5f);
                outHeight = (uint)(height * 0.5f);
            }

            var result = new ManagedImage(outWidth, outHeight, mono.OffsetX, mono.OffsetY, PixelFormatEnums.Mono8, null);
            var source = mono.NativeData;
            var target = result.NativeData;
            for (uint by = 0; by < blocksY; by++)
            {
                for (uint bx = 0; bx < blocksX; bx++)
                {
                    var top = source + 2 * by * width + 2 * bx;
                    double i90 = top[0], i45 = top[1], i135 = top[width], i0 = top[width + 1];
                    var s0 = (i0 + i45 + i90 + i135) / 2;
                    var s1 = i0 - i90;
                    var s2 = i45 - i135;
                    var dolp = s0 > 0 ? Math.Min(1, Math.Sqrt(s1 * s1 + s2 * s2) / s0) * 255 : 0;
                    var aolp = (0.5 * Math.Atan2(s2, s1) / Math.PI + 0.5) * 255;
                    switch (method)
                    {
                        case PolarizationMethod.POLAR_QUAD:
                            target[by * width + bx] = (byte)i90;
                            target[by * width + blocksX + bx] = (byte)i45;
                            target[(blocksY + by) * width + bx] = (byte)i135;
                            target[(blocksY + by) * width + blocksX + bx] = (byte)i0;
                            break;
                        case PolarizationMethod.POLAR_GLARE_REDUCTION:
                            target[by * outWidth + bx] = (byte)Math.Min(Math.Min(i0, i45), Math.Min(i90, i135));
                            break;
                        case PolarizationMethod.POLAR_DOLP:
                            target[by * outWidth + bx] = (byte)dolp;
                            break;
                        case PolarizationMethod.POLAR_AOLP:
                            target[by * outWidth + bx] = (byte)aolp;
                            break;
                        case PolarizationMethod.POLAR_STOKES:
                            target[by * outWidth + bx] = (byte)(s0 / 2);
                            target[by * outWidth + blocksX + bx] = (byte)((s1 + 255) / 2);
                            target[by * outWidth + 2 * blocksX + bx] = (byte)((s2 + 255) / 2);
                            break;
                        default:
                            var value = (byte)(method == PolarizationMethod.POLAR_DOLP_SCALED ? dolp : aolp);
                            target[2 * by * width + 2 * bx] = target[2 * by * width + 2 * bx + 1] = value;
                            target[(2 * by + 1) * width + 2 * bx] = target[(2 * by + 1) * width + 2 * bx + 1] = value;
                            break;
                    }
                }
            }
            mono.Dispose();
            return result;
        }
    }
}
