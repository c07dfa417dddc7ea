using System;
using System.Collections.Generic;


namespace BeamPositioning.Models
{
    /// <summary>
    /// Interface providing access to GUI-related stabilization functions
    /// </summary>
    public interface IBeamStabilization : IDisposable
    {
        /// <summary>
        /// Start stabilization single optimization with default optimization function
        /// </summary>
        void StartOptimizeOnce();
        /// <summary>
        /// Start stabilization single optimization with default optimization function and custom max duration
        /// </summary>
        void StartOptimizeOnceCustomDuration(TimeSpan maxDuration);

        /// <summary>
        /// Stop all current optimization tasks, does not deactivate it (set IsActive to false)
        /// </summary>
        void StopOptimizations();

        /// <summary>
        /// True if any optimization is running in background
        /// </summary>
        bool IsSingleOptimizationRunning { get; }


        /// <summary>
        /// True if all stabilization stages have all beams inside inner limits box
        /// </summary>
        bool IsBeamWithinInnerBounds { get; }
        /// <summary>
        /// True if all stabilization stages have all beams inside outer limits box
        /// </summary>
        bool IsBeamWithinOuterBounds { get; }
        /// <summary>
        /// True if all stages have power under threshold
        /// </summary>
        bool AllStagesPowerUnderThreshold { get; }


        /// <summary>
        /// True if all stabilization stages have set default position
        /// </summary>
        bool HasDefaultPosition { get; }
        /// <summary>
        /// Get the defined default position. In case of long-focus, only one stabilization position is considered.
        /// </summary>
        DoubleXYPositions DefaultPosition { get; }
        /// <summary>
        /// GUI function which is capable of setting current beam as currently default positions for all stabilization stages.
        /// </summary>
        void MarkCurrentPositionAsDefault();

        /// <summary>
        /// GUI function which is capable of deleting current default beam positions data
        /// </summary>
        void ClearDefaultPosition();

        /// <summary>
        /// Set stabilization stages to defined positions using regular motor movement procedures.
        /// This will include non-critical error handling procedures
        /// </summary>
        void MoveToPositions(DoubleXYPositions positions);

        /// <summary>
        /// Get the last used target positions of stabilization stages
        /// </summary>
        DoubleXYPositions GetCurrentStabilizerPositions();


        /// <summary>
        /// Ask motors for positions
        /// </summary>
        DoubleXYPositions GetActualStabilizerPositions();
        /// <summary>
        /// Get all current beam positions
        /// </summary>
        List<BeamPosition> GetCurrentBeamPositions();

        /// <summary>
        /// Settings are passed as object, so each implementation decides which concrete type it
        /// accepts.
        /// </summary>
        void ApplySettings(object settings);
        /// <summary>
        /// Returns the same untyped settings object that ApplySettings takes.
        /// </summary>
        object GetSettings();
    }
}
