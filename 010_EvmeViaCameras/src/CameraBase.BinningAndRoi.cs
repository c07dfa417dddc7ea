namespace EvmeVia.Cameras
{
    public abstract partial class CameraBase
    {
        /// <summary>
        /// Without binning support the request is refused and PixelBinning stays as it is.
        /// Cameras that bin in hardware override this.
        /// </summary>
        public virtual bool SetPixelBinning(int binning)
        {
            if (!IsBinningSupported)
                return false;

            PixelBinning = binning;
            return true;
        }

        /// <summary>
        /// The ROI counts as enabled while RoiSettings cover less than the full sensor. Cameras that
        /// crop in hardware override this and call it before writing the region.
        /// </summary>
        public virtual void SetRoi()
        {
            IsRoiEnabled = RoiSettings.StartX > 0 || RoiSettings.StartY > 0 || RoiSettings.EndX < MaxWidth || RoiSettings.EndY < MaxHeight;
        }
    }
}
