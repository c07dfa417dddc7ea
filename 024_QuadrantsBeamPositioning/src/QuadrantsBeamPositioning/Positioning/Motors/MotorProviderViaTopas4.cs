/*
 * IMotorProvider over one motor of a Topas LeanLocator, found by index in its motor list. Apart
 * from IsMotorAvailable, every member first checks that the service is connected and that the
 * motor exists and is available, and throws MotorProviderCommunicationException otherwise, so
 * callers handle an unreachable motor in one way. Setting a target also publishes the old and new
 * targets on MotorMovedObservable.
 */
using BeamPositioning.Models;
using Garlic;
using Mint;
using Mint.Abstractions;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace QuadrantsBeamPositioning.Positioning.Motors
{
    public class MotorProviderViaTopas4 : IMotorProvider
    {
        /// <summary>
        /// Only moves made through this instance's TrySetPosition are published; target changes
        /// made elsewhere are not seen here.
        /// </summary>
        readonly Subject<MotorMovedData> MotorMovedObservableSub = new Subject<MotorMovedData>();

        LeanLocator Topas { get; }
        int MotorIndex { get; }

        public bool IsMotorAvailable
        {
            get
            {
                if (Motor == null)
                    return false;

                return Motor.IsAvailable;
            }
        }

        public MotorProviderViaTopas4(LeanLocator topas, int motorIndex)
        {
            Topas = topas;
            MotorIndex = motorIndex;
        }

        /// <summary>
        /// Looked up again on every access, so a motor that leaves the list becomes null instead of
        /// staying as an outdated client.
        /// </summary>
        MotorClient Motor
        {
            get
            {
                return Topas.AllMotorsViewModel.Motors.FirstOrDefault(d => d.Motor.Index == MotorIndex)?.Motor;
            }
        }

        public IObservable<MotorMovedData> MotorMovedObservable => MotorMovedObservableSub.AsObservable();

        public double GetMaxMotorPosition()
        {
            ThrowIfNotReachable();
            return Motor.MaximalPositionInUnits;
        }

        public double GetMinMotorPosition()
        {
            ThrowIfNotReachable();
            return Motor.MinimalPositionInUnits;
        }

        void ThrowIfNotReachable()
        {
            if (Topas.ServicesProvider.IsConnected == false)
                throw new MotorProviderCommunicationException();

            if (Motor == null)
                throw new MotorProviderCommunicationException();

            if (Motor.IsAvailable == false)
                throw new MotorProviderCommunicationException();
        }

        public double GetActualPosition()
        {
            ThrowIfNotReachable();
            return Motor.ActualPositionInUnits;
        }

        public double GetTargetPosition()
        {
            ThrowIfNotReachable();
            return Motor.TargetPositionInUnits;
        }

        /// <summary>
        /// No range check is made here; MoveMotorByOffset checks IsPositionInSafeRange and
        /// TestSingleAxis checks IsPositionInRange before calling it. The old target is read before
        /// the write so the event reports the change, and the method returns true whenever the
        /// reachability check passes.
        /// </summary>
        public bool TrySetPosition(double position)
        {
            ThrowIfNotReachable();

            var oldPos = Motor.TargetPositionInUnits;
            Motor.TargetPositionInUnits = position;

            MotorMovedObservableSub.OnNext(new MotorMovedData() { PreviousTargetPosition = oldPos, TargetPosition = position });

            return true;
        }

        public bool IsMotorMoving()
        {
            ThrowIfNotReachable();
            return Motor.IsMoving;
        }

        /// <summary>
        /// A position is safe when it lies inside the limits and outside every enabled forbidden
        /// range; disabled ranges are ignored.
        /// </summary>
        public bool IsPositionInSafeRange(double position)
        {
            ThrowIfNotReachable();
            if (!IsPositionInRange(position))
                return false;

            if (Motor.ForbiddenRanges.Any(d => d.IsEnabled && d.IsPositionInRange(position)))
                return false;

            return true;
        }

        public bool IsPositionInRange(double position)
        {
            ThrowIfNotReachable();
            // Both limits are inclusive.
            return position <= Motor.MaximalPositionInUnits && position >= Motor.MinimalPositionInUnits;
        }
    }
}
