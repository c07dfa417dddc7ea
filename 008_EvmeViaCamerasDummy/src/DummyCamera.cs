/*
 * Simulates a camera without hardware by producing 600 by 400 8-bit frames from a precomputed,
 * rotated two-dimensional Gaussian spot plus random noise. UpdateData fills the shared gaussData
 * table from the static shape parameters. CreateFrame scales that table by Exposure, adds noise
 * scaled by Gain and clamps to 255. StartAcquisitionAsync queues such frames until
 * StopAcquisitionAsync clears IsAcquiring.
 */
using EvmeVia.Cameras;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvmeVia.Cameras.Dummy
{
    public class DummyCamera : CameraBase
    {
        private byte[] data;

        /// <summary>
        /// Lists one virtual device whose Type is DummyCamera, which a caller can pass back to
        /// GetCamera.
        /// </summary>
        public static List<CameraInfo> GetCameras()
        {
            return new List<CameraInfo>() { new CameraInfo() { Vendor = "DemoVendor", Model = "Dummy Camera", SerialNumber = "123456", IsVirtual = true, Type = typeof(DummyCamera)} };
        }

        public static ICamera GetCamera(CameraInfo cameraInfo)
        {
            return new DummyCamera(cameraInfo);
        }

        /// <summary>
        /// Width and Height must be set before UpdateData, which sizes and fills gaussData from
        /// them.
        /// </summary>
        public DummyCamera(CameraInfo info) :base(info)
        {
            IsExposureAutoAvailable = false;
            IsGainAutoAvailable = false;
            IsExternalTriggeringSupported = false;

            Width = 600;
            Height = 400;
            MaxWidth = Width;
            MaxHeight = Height;

            ExposureRangeMin = 50;
            ExposureRangeMax = 500;

            Exposure = 10;

            gaussData = new double[Width * Height];
            rnd = new Random((int)DateTime.Now.Ticks & 0xffff);
            UpdateData();
        }

        public override Task<bool> PauseAcquisitionAsync()
        {
            throw new NotImplementedException();
        }

        public override Task<bool> ResumeAcquisitionAsync()
        {
            throw new NotImplementedException();
        }

        public override bool SetAutoExposure(bool turnOn)
        {
            return false;
        }

        public override bool SetAutoGain(bool turnOn)
        {
            return false;
        }

        /// <summary>
        /// Stores any value without checking ExposureRangeMin or ExposureRangeMax; the next frame
        /// uses it.
        /// </summary>
        public override bool SetExposure(double exposure)
        {
            Exposure = exposure;
            return true;
        }

        public override bool SetExternalTrigger(bool turnOn)
        {
            return false;
        }

        public override bool SetGain(double gain)
        {
            Gain = gain;
            return true;
        }

        /// <summary>
        /// The returned task completes only after StopAcquisitionAsync clears IsAcquiring. Each
        /// pass builds a frame, which blocks about 10 ms, then yields for 5 ms.
        /// </summary>
        public override async Task<bool> StartAcquisitionAsync()
        {
            await Task.Delay(1);
            IsAcquiring = true;

            while (IsAcquiring)
            {
                QueueCameraFrame(CreateFrame());
                await Task.Delay(5);
            }

            return true;
        }

        /// <summary>
        /// The loop sees the cleared flag at its next check, so a frame already being built may
        /// still be queued.
        /// </summary>
        public override async Task<bool> StopAcquisitionAsync()
        {
            await Task.Delay(1);
            IsAcquiring = false;
            return false;
        }

        Random rnd = new Random();

        /// <summary>
        /// Only UpdateData reads these shape parameters, so changing them alters frames only after
        /// UpdateData runs again.
        /// </summary>
        public static double MeanX = 2;
        public static double MeanY = 2;

        public static double SigmaX = 1.0615711252653928;
        public static double SigmaY = 0.42462845010615713;

        public static double Phi = 0.5235987755982988;

        private CameraFrame CreateFrame()
        {
            rnd = new Random();
            // The buffer is reused from frame to frame and reallocated only when the pixel count
            // changes; each returned frame gets its own copy of it.
            if (data == null)
                data = new byte[Width * Height];
            if (data.Length != Width * Height)
                data = new byte[Width * Height];

            for (int i = 0; i < Height; i++)
                for (int j = 0; j < Width; j++)
                {
                    // At the spot's peak gaussData is 1, so with Exposure 10 the signal is 1 * 10
                    // * 50 = 500, clamped to 255. Noise adds between 0 and Gain / 10.
                    double db = gaussData[i * Width + j] * Exposure * 50 + rnd.NextDouble() * Gain / 10d;
                    data[i * Width + j] = (byte)(db > 255 ? 255 : db);
                }

            var histogram = new int[256];

            for (int i = 0; i < Width * Height; i++)
                histogram[data[i]]++;

            System.Threading.Thread.Sleep(10);

            return new CameraFrame()
            {
                Data = (byte[])data.Clone(),
                Histogram = histogram,
                FrameId = (long)LastFrameID++,
                TimeStamp = DateTime.Now.ToBinary(),
                PixelValueMax = (int)data.Max(),
                PixelValueMin = (int)data.Min(),
                PixelValueMean = 0,
                RangeMin = 0,
                RangeMax = 256,
            };
        }

        /// <summary>
        /// Static, so all instances share it, and UpdateData on any instance replaces it with a
        /// table sized to that instance.
        /// </summary>
        static double[] gaussData;

        static double Gauss2D(double x, double y, double x0, double y0, double A, double a, double b, double c)
        {
            return A * Math.Exp(-(a * (x - x0) * (x - x0) + 2 * b * (x - x0) * (y - y0) + c * (y - y0) * (y - y0)));
        }

        /// <summary>
        /// a, b and c are the quadratic-form coefficients for standard deviations SigmaX and SigmaY
        /// rotated by Phi. Pixel (column j, row i) maps to (j * 0.01, i * 0.01), so the centre (2,
        /// 2) falls at column 200, row 200.
        /// </summary>
        public void UpdateData()
        {
            double a = Math.Pow(Math.Cos(Phi) / SigmaX, 2) / 2 + Math.Pow(Math.Sin(Phi) / SigmaY, 2) / 2;
            double b = Math.Sin(2 * Phi) / SigmaX / SigmaX / 4 - Math.Sin(2 * Phi) / SigmaY / SigmaY / 4;
            double c = Math.Pow(Math.Cos(Phi) / SigmaY, 2) / 2 + Math.Pow(Math.Sin(Phi) / SigmaX, 2) / 2;

            gaussData = new double[Height * Width];
            for (int i = 0; i < Height; i++)
                for (int j = 0; j < Width; j++)
                {
                    gaussData[i * Width + j] = Gauss2D(j * 0.01, i * 0.01, MeanX, MeanY, 1, a, b, c);
                }
        }
    }
}
