using System;
using System.Threading;
using QuadrantsBeamPositioning.Positioning.Models;

namespace QuadrantsBeamPositioning.Positioning
{
    public partial class BeamController : IDisposable
    {
        #region Variables
        private CancellationTokenSource logCancellation;

        private IBeamPositionerInjection positionerInjection;

        /// <summary>
        /// Internal so other partial parts and the assembly can serialise positioner moves.
        /// </summary>
        internal object positionLock;

        /// <summary>
        /// Named mutex-style lock shared across controller instances, so only one controller drives
        /// the positioners at a time.
        /// </summary>
        private Mutex instanceMutex;

        private object feedbackLock;

        private bool isCalibrated;

        private bool isEnabled;

        #endregion Variables
    }
}
