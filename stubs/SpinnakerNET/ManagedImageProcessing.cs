// Stand-in for the SpinnakerNET camera SDK (a device; not served): conversion between the stand-in's pixel
// formats (mono through luminance, no demosaicing: the colour processing algorithm is only kept), and saving
// an image as raw bytes, Netpbm (PGM/PPM) or, through System.Drawing, BMP, JPEG, TIFF or PNG.
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace SpinnakerNET
{
    public unsafe partial class ManagedImage
    {
        public IManagedImage Convert(PixelFormatEnums destFormat)
        {
            var destination = new ManagedImage(Width, Height, OffsetX, OffsetY, destFormat, null);
            Convert(destination, destFormat);
            return destination;
        }

        /// <summary>
        /// Writes the converted pixels into the destination image. A destination with its own buffer takes this
        /// image's size and the format; one over an outside buffer must already have both.
        /// </summary>
        public void Convert(IManagedImage destImage, PixelFormatEnums destFormat)
        {
            if (destImage.Width != Width || destImage.Height != Height || destImage.PixelFormat != destFormat)
            {
                if (!(destImage is ManagedImage owned) || owned.external != null)
                    throw new SpinnakerException($"Spinnaker: Destination image is not {Width} x {Height} {destFormat}. [-1009]", Error.SPINNAKER_ERR_INVALID_PARAMETER);
                owned.Reshape(Width, Height, destFormat, new byte[Width * Height * BytesPerPixel(destFormat)]);
            }
            if (destImage is ManagedImage target)
            {
                target.DropView();
                CopyInfo(this, target);
            }

            var source = NativeData;
            var destination = destImage.NativeData;
            var sourceStep = BytesPerPixel(PixelFormat);
            var destinationStep = BytesPerPixel(destFormat);
            var pixels = (long)Width * Height;
            if (destFormat == PixelFormat)
            {
                Buffer.MemoryCopy(source, destination, pixels * destinationStep, pixels * sourceStep);
                return;
            }
            for (long i = 0; i < pixels; i++)
            {
                Read(source + i * sourceStep, PixelFormat, out var red, out var green, out var blue);
                Write(destination + i * destinationStep, destFormat, red, green, blue);
            }
        }

        /// <summary>Saves by the file name's extension: .raw, .pgm, .ppm, .bmp, .jpg/.jpeg, .tif/.tiff or .png.</summary>
        public void Save(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".raw":
                    File.WriteAllBytes(fileName, ManagedData);
                    break;
                case ".pgm":
                    using (var file = File.Create(fileName))
                        WriteNetpbm(IsMono(PixelFormat) ? this : Convert(PixelFormatEnums.Mono8), file);
                    break;
                case ".ppm":
                    using (var file = File.Create(fileName))
                        WriteNetpbm(Convert(PixelFormatEnums.RGB8), file);
                    break;
                case ".bmp":
                    bitmap.Save(fileName, ImageFormat.Bmp);
                    break;
                case ".jpg":
                case ".jpeg":
                    bitmap.Save(fileName, ImageFormat.Jpeg);
                    break;
                case ".tif":
                case ".tiff":
                    bitmap.Save(fileName, ImageFormat.Tiff);
                    break;
                case ".png":
                    bitmap.Save(fileName, ImageFormat.Png);
                    break;
                default:
                    throw new SpinnakerException($"Spinnaker: Unknown file format of '{fileName}'. [-1009]", Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }
        }

        /// <summary>Writes one binary Netpbm image: mono formats as PGM (Mono16 big-endian, as Netpbm wants), others as PPM.</summary>
        internal static void WriteNetpbm(IManagedImage image, Stream stream)
        {
            var mono = IsMono(image.PixelFormat);
            var rgb = mono || image.PixelFormat == PixelFormatEnums.RGB8 ? image : image.Convert(PixelFormatEnums.RGB8);
            var pixels = (byte[])rgb.ManagedData.Clone();
            if (rgb.PixelFormat == PixelFormatEnums.Mono16)
            {
                for (var i = 0; i + 1 < pixels.Length; i += 2)
                {
                    var low = pixels[i];
                    pixels[i] = pixels[i + 1];
                    pixels[i + 1] = low;
                }
            }
            var header = Encoding.ASCII.GetBytes($"{(mono ? "P5" : "P6")}\n{rgb.Width} {rgb.Height}\n{(rgb.PixelFormat == PixelFormatEnums.Mono16 ? 65535 : 255)}\n");
            stream.Write(header, 0, header.Length);
            stream.Write(pixels, 0, pixels.Length);
            if (rgb != image)
                rgb.Dispose();
        }

        internal static uint BytesPerPixel(PixelFormatEnums pixelFormat)
        {
            switch (pixelFormat)
            {
                case PixelFormatEnums.Mono16:
                    return 2;
                case PixelFormatEnums.RGB8:
                case PixelFormatEnums.BGR8:
                    return 3;
                case PixelFormatEnums.BGRa8:
                    return 4;
                default:
                    return 1;
            }
        }

        private static bool IsMono(PixelFormatEnums pixelFormat) =>
            pixelFormat == PixelFormatEnums.Mono8 || pixelFormat == PixelFormatEnums.Mono16 || pixelFormat == PixelFormatEnums.Polarized8;

        private static void Read(byte* pixel, PixelFormatEnums pixelFormat, out byte red, out byte green, out byte blue)
        {
            switch (pixelFormat)
            {
                case PixelFormatEnums.Mono16:
                    red = green = blue = pixel[1];
                    break;
                case PixelFormatEnums.RGB8:
                    red = pixel[0];
                    green = pixel[1];
                    blue = pixel[2];
                    break;
                case PixelFormatEnums.BGR8:
                case PixelFormatEnums.BGRa8:
                    blue = pixel[0];
                    green = pixel[1];
                    red = pixel[2];
                    break;
                default:
                    red = green = blue = pixel[0];
                    break;
            }
        }

        private static void Write(byte* pixel, PixelFormatEnums pixelFormat, byte red, byte green, byte blue)
        {
            switch (pixelFormat)
            {
                case PixelFormatEnums.Mono16:
                    var grey16 = (red * 299 + green * 587 + blue * 114) * 257 / 1000;
                    pixel[0] = (byte)grey16;
                    pixel[1] = (byte)(grey16 >> 8);
                    break;
                case PixelFormatEnums.RGB8:
                    pixel[0] = red;
                    pixel[1] = green;
                    pixel[2] = blue;
                    break;
                case PixelFormatEnums.BGR8:
                case PixelFormatEnums.BGRa8:
                    pixel[0] = blue;
                    pixel[1] = green;
                    pixel[2] = red;
                    if (pixelFormat == PixelFormatEnums.BGRa8)
                        pixel[3] = 255;
                    break;
                default:
                    pixel[0] = (byte)((red * 299 + green * 587 + blue * 114) / 1000);
                    break;
            }
        }
    }
}
