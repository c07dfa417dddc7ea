using System;
using System.Threading;

namespace QuadrantsBeamPositioning.Positioning
{
    public partial class BeamController : IDisposable
    {
        #region Variables
        /// <summary>
        /// Serialises the reads of the position provider: the loop's and the calibration's.
        /// </summary>
        internal object positionLock = new object();

        /// <summary>
        /// Named mutex-style lock shared across controller instances, so only one controller drives
        /// the positioners at a time.
        /// </summary>
        private Mutex instanceMutex;

        #endregion Variables
    }
}
