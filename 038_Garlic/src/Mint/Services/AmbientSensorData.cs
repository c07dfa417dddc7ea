/*
 * Carries the state of one ambient sensor for data binding: its index, name, type, required access
 * level, latest measured value and status flags. Each setter returns early when the value is
 * unchanged, so PropertyChanged fires only on real changes. UnitName has no storage of its own and
 * is computed from Type, which is why the Type setter also announces UnitName.
 */
using Mint.Sensing;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mint.Services
{
    public class AmbientSensorData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int index;
        public int Index
        {
            get { return index; } set { if (index == value) { return; } index = value; OnPropertyChanged(); }
        }
        private string name = "";
        public string Name
        {
            // Names are compared ordinally, so a new name that differs only in letter case still
            // counts as a change and raises a notification.
            get { return name; } set { if (string.Equals(name, value, StringComparison.Ordinal)) { return; } name = value; OnPropertyChanged(); }
        }

        private AmbientSensorType type;
        public AmbientSensorType Type
        {
            get { return type; } set { if (type == value) { return; } type = value; OnPropertyChanged(nameof(UnitName)); OnPropertyChanged(); }
        }
        public string UnitName
        {
            get
            {
                // Temperature maps to °C and Humidity to %, and any other sensor type gets an
                // empty unit string.
                switch (Type)
                {
                    case AmbientSensorType.Temperature:
                        return "°C";
                    case AmbientSensorType.Humidity:
                        return "%";
                    default:
                        return string.Empty;
                }
            }
        }


        private int requiredAccessLevel;
        public int RequiredAccessLevel
        {
            get { return requiredAccessLevel; } set { if (requiredAccessLevel == value) { return; } requiredAccessLevel = value; OnPropertyChanged(); }
        }

        private double measuredValue;
        public double MeasuredValue
        {
            get { return measuredValue; } set { if (measuredValue == value) { return; } measuredValue = value; OnPropertyChanged(); }
        }

        private bool isCurrentlyActive;
        public bool IsCurrentlyActive
        {
            get { return isCurrentlyActive; } set { if (isCurrentlyActive == value) { return; } isCurrentlyActive = value; OnPropertyChanged(); }
        }
        private bool isWithinAllowedRange;
        public bool IsWithinAllowedRange
        {
            get { return isWithinAllowedRange; } set { if (isWithinAllowedRange == value) { return; } isWithinAllowedRange = value; OnPropertyChanged(); }
        }
        private bool closeShuttersIfExceedsMax;
        public bool CloseShuttersIfExceedsMax
        {
            get { return closeShuttersIfExceedsMax; } set { if (closeShuttersIfExceedsMax == value) { return; } closeShuttersIfExceedsMax = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter calls this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Protected, so derived classes can raise notifications with event args they build
        /// themselves.
        /// </summary>
        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
