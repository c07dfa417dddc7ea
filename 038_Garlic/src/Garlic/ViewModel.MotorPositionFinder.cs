/*
 * Drives a motor back and forth so a user can home in on a position. Each time the user reports
 * seeing the target, the current position and direction of travel are recorded and the motor
 * reverses, with early reversals also halving the speed. Each sweep heads toward the last stop
 * recorded in the new direction, or to the range end if there is none, so successive sweeps
 * bracket the spot. User commands and motor position events share OpLock and the flags
 * _IsWaitingForRangeEndOrStop, ReachedEndWithoutSawIt and _StopSearchRequested. StartSearch must
 * run first; the search ends in RestoreSpeed, which unsubscribes from the motor and restores its
 * original velocity.
 */
using Microsoft.ApplicationInsights.DataContracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mint;
using System.Windows.Input;
using PostSharp.Patterns.Diagnostics;
using Utils;
using PostSharp.Patterns.Xaml;
using ApplicationInsightsWeaver;

namespace Garlic
{
    [DependencyObjectAspect]
    class MotorPositionFinder : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Tags telemetry events with the motor's serial number, model, title and index.
        /// </summary>
        [ModifyTelemetry]
        protected void ModifyTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("SN", Motor.GetSerialNumber());
            data.Properties.Add("Model", Motor.GetDeviceModel());
            data.Properties.Add("MotorTitle", Motor.Title);
            data.Properties.Add("MotorIndex", Motor.Index.ToString());
        }


        public MotorClient Motor { get; }
        /// <summary>
        /// Is motor going toward MaxPos?
        /// </summary>
        public Boolean CurrentDirection
        {
            get => _CurrentDirection;
            private set
            {
                if (_CurrentDirection == value)
                    return;
                _CurrentDirection = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// True once both ends have been touched during the current search; ReachedMin and
        /// ReachedMax raise its change notification because it has no setter of its own.
        /// </summary>
        public Boolean WholeRangeScanned => ReachedMin && ReachedMax;
        public Boolean ReachedMin
        {
            get => _ReachedMin;
            private set
            {
                if (_ReachedMin == value)
                    return;
                _ReachedMin = value;
                OnPropertyChanged(nameof(WholeRangeScanned));
                OnPropertyChanged();
            }
        }
        public Boolean ReachedMax
        {
            get => _ReachedMax;
            private set
            {
                if (_ReachedMax == value)
                    return;
                _ReachedMax = value;
                OnPropertyChanged(nameof(WholeRangeScanned));
                OnPropertyChanged();
            }
        }
        public Int32 CurrentSpeed
        {
            get => _CurrentSpeed;
            private set
            {
                if (_CurrentSpeed == value)
                    return;
                _CurrentSpeed = value;
                OnPropertyChanged();
            }
        }
        public Boolean IsSearchRunning
        {
            get => _IsSearchRunning;
            private set
            {
                if (_IsSearchRunning == value)
                    return;
                _IsSearchRunning = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Positions where the user reported seeing the target, each with its direction of travel;
        /// MoveMotor uses the latest one per direction as the next sweep's turn-around point.
        /// </summary>
        List<MotorPositionStop> StopPositions { get; } = new List<MotorPositionStop>();
        /// <summary>
        /// Velocity read at construction; it is the starting speed of every search and is written
        /// back to the motor when a search ends.
        /// </summary>
        private Int32 OriginalMaxSpeed { get; }

        private class MotorPositionStop
        {
            public Int32 Position { get; }
            public Boolean Direction { get; }

            public MotorPositionStop(Int32 position, Boolean direction)
            {
                Position = position;
                Direction = direction;
            }
        }

        /// <summary>
        /// Set when MoveMotor starts a sweep and cleared by JustSawIt; while true, reaching the
        /// sweep target counts as a range end with nothing seen, which triggers a reversal at
        /// unchanged speed.
        /// </summary>
        Boolean ReachedEndWithoutSawIt = false;

        Boolean _CurrentDirection;
        Boolean _ReachedMin;
        Boolean _ReachedMax;
        Int32 _CurrentSpeed;
        Boolean _IsSearchRunning;
        Boolean _StopSearchRequested;
        Boolean _IsWaitingForRangeEndOrStop;

        Int32 _StopAfterIterations = 6;
        public Int32 StopAfterIterations
        {
            get => _StopAfterIterations;
            set
            {
                if (_StopAfterIterations == value)
                    return;
                // Values outside 1 to 10 are ignored, and the previous value stays.
                if (value < 1 || value > 10)
                    return;
                _StopAfterIterations = value;
                OnPropertyChanged();
            }
        }

        Int32 _MaxPos;
        Int32 MaxPos
        {
            get => _MaxPos;
            set
            {
                if (_MaxPos == value)
                    return;
                // MaxPos must lie in 1..Motor.MaximalPosition, and MinPos below must be strictly
                // less than the current MaxPos.
                if (value <= 0 || value > Motor.MaximalPosition)
                    return;
                _MaxPos = value;
                OnPropertyChanged();
            }
        }

        Int32 _MinPos;
        Int32 MinPos
        {
            get => _MinPos;
            set
            {
                if (_MinPos == value)
                    return;
                if (value < 0 || value >= MaxPos || value > Motor.MaximalPosition)
                    return;
                _MinPos = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backing fields are written directly, which skips the setter checks; the range starts as
        /// the motor's full 0..MaximalPosition.
        /// </summary>
        public MotorPositionFinder(MotorClient motor)
        {
            Motor = motor;
            OriginalMaxSpeed = motor.MaximalVelocity;
            _MaxPos = motor.MaximalPosition;
            _MinPos = 0;
            PostSharpCommandBinder.BindCommands(this);
        }


        [PostSharpCommand]
        public ICommand StartSearchCommand { get; private set; }

        public void StartSearch()
        {
            // Needed so that arrival at a sweep target is noticed; RestoreSpeed removes this
            // handler.
            Motor.PropertyChanged += Motor_PropertyChanged;
            ReachedMin = false;
            _IsWaitingForRangeEndOrStop = false;
            ReachedMax = false;
            StopPositions.Clear();
            _StopSearchRequested = false;
            CurrentSpeed = OriginalMaxSpeed;
            // Heads toward the farther end first: with MinPos 0, MaxPos 1000 and the motor at 300,
            // 700 > 300, so the direction is true (toward MaxPos).
            CurrentDirection = MaxPos - Motor.ActualPosition > Motor.ActualPosition - MinPos;
            IsSearchRunning = true;

            MoveMotor();
        }

        [PostSharpCommand]
        public ICommand JustSawItCommand { get; private set; }
        public void JustSawIt()
        {
            lock (OpLock)
            {
                if (!IsSearchRunning)
                    return;
                _IsWaitingForRangeEndOrStop = false;
                // Once the configured number of stops is recorded, a further report only ends the
                // search and adds no stop.
                if (StopPositions.Count >= StopAfterIterations)
                {
                    _StopSearchRequested = true;
                    RangeEndReachedOrStopRequested();
                    return;
                }
                ReachedEndWithoutSawIt = false;
                Motor.StopMoving();
                // Short pause after stopping so that ActualPosition reflects where the motor came
                // to rest before it is recorded.
                System.Threading.Thread.Sleep(80);
            }
            if (Motor.ActualPosition == MinPos)
                ReachedMin = true;
            if (Motor.ActualPosition == MaxPos)
                ReachedMax = true;

            StopPositions.Add(new MotorPositionStop(Motor.ActualPosition, CurrentDirection));

            // Speed halves after stops 1 to 4 and then stays: from 1000 it goes 500, 250, 125, 62
            // (integer division); with the default of 6, the fifth stop reverses at 62 and the
            // sixth ends the search.
            if (StopPositions.Count == StopAfterIterations)
            {
                RestoreSpeed();
                return;
            }
            MoveAgain(StopPositions.Count < 5);
        }

        Object OpLock { get; } = new Object();

        [PostSharpCommand]
        public ICommand StopSearchCommand { get; private set; }
        public void StopSearch()
        {
            StopSearchInternal();
        }
        void StopSearchInternal()
        {
            lock (OpLock)
            {
                // Clearing the wait flag first keeps the position event caused by StopMoving from
                // running RangeEndReachedOrStopRequested a second time.
                _IsWaitingForRangeEndOrStop = false;
                _StopSearchRequested = true;
                if (IsSearchRunning)
                    Motor.StopMoving();
                RangeEndReachedOrStopRequested();
            }
        }

        /// <summary>
        /// Reverses direction, applies the possibly halved speed to the motor, then starts the next
        /// sweep.
        /// </summary>
        void MoveAgain(Boolean decreaseSpeed)
        {
            if (decreaseSpeed)
                CurrentSpeed /= 2;

            CurrentDirection = !CurrentDirection;
            Motor.MaximalVelocity = CurrentSpeed;
            MoveMotor();
        }

        void RestoreSpeed()
        {
            IsSearchRunning = false;

            Motor.PropertyChanged -= Motor_PropertyChanged;
            Motor.MaximalVelocity = OriginalMaxSpeed;
            CurrentSpeed = OriginalMaxSpeed;
        }

        private void Motor_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            lock (OpLock)
            {
                // Acts only while a sweep is pending, the event is a position update and the motor
                // has stopped, which is treated as arrival at the sweep target.
                if (_IsWaitingForRangeEndOrStop && e.PropertyName == nameof(Motor.ActualPosition) && !Motor.IsMoving)
                {
                    _IsWaitingForRangeEndOrStop = false;
                    RangeEndReachedOrStopRequested();
                }
            }
        }

        /// <summary>
        /// Does nothing if the user has reported a sighting since the sweep began; otherwise it
        /// marks any end touched and then either finishes (stop requested) or reverses at the same
        /// speed.
        /// </summary>
        private void RangeEndReachedOrStopRequested()
        {
            if (ReachedEndWithoutSawIt)
            {
                if (Motor.ActualPosition == MinPos)
                    ReachedMin = true;
                if (Motor.ActualPosition == MaxPos)
                    ReachedMax = true;
                
                if (_StopSearchRequested)
                {
                    RestoreSpeed();
                    return;
                }
                MoveAgain(false);
            }
        }

        private void MoveMotor()
        {
            lock (OpLock)
            {
                Int32 pos;
                // The latest stop recorded while travelling in the new direction becomes the
                // turn-around point; after stops at 600 (toward Max) and 400 (toward Min), a sweep
                // toward Max ends at 600.
                MotorPositionStop stop = StopPositions.LastOrDefault(x => x.Direction == CurrentDirection);
                if (stop == null)
                    pos = CurrentDirection ? MaxPos : MinPos;
                else
                    pos = stop.Position;

                // Already being at the target leaves nowhere to sweep, so the search ends.
                if (pos == Motor.ActualPosition)
                {
                    RestoreSpeed();
                    return;
                }
                ReachedEndWithoutSawIt = true;
                _IsWaitingForRangeEndOrStop = true;
                Motor.TargetPosition = pos;
            }
        }

        #region IDisposable Support
        private Boolean disposedValue = false;

        /// <summary>
        /// Disposing stops any running search once; later calls do nothing because disposedValue is
        /// set.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    StopSearchInternal();
                }

                disposedValue = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
