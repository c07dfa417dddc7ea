/*
 * Describes one power meter: identity, hardware, purpose, board socket, whether it only stands for
 * a reference, and two nested lists of placements and calibration curves. Scalar properties go
 * through Set, which raises PropertyChanged only for a real change. The two list properties rewire
 * their handlers whenever they are replaced. Adding or removing an entry, or editing an entry's
 * properties, then surfaces as a PropertyChanged for Placements or CalibrationCurves on the meter
 * itself, so an owner that watches meters notices nested edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Sensing
{
    /// <summary>
    /// One power meter. A reference-only meter measures nothing itself; it stands for the
    /// expected output power. A change inside Placements or CalibrationCurves is reported as a
    /// change of that property.
    /// </summary>
    [DataContract]
    public class PowerMeterConfiguration : INotifyPropertyChanged
    {
        private int index;
        private string name = "";
        private string serialNumber = "";
        private string units = "";
        private int requiredAccessLevel;
        private PowerMeterHardwareEnum hardwareType;
        private PowerMeterPurposeEnum purpose;
        private EthMotorBoardDiodeSocketEnum diodeSocket;
        private bool isReferenceOnly;
        private FullyObservableCollection<SensorLocation> placements;
        private FullyObservableCollection<PowerMeterCalibrationCurve> calibrationCurves;

        public PowerMeterConfiguration()
        {
            // Assigned through the properties, not the fields, so the change handlers are attached
            // from the start.
            Placements = new FullyObservableCollection<SensorLocation>();
            CalibrationCurves = new FullyObservableCollection<PowerMeterCalibrationCurve>();
        }

        [DataMember]
        public int Index { get => index; set => Set(ref index, value); }

        [DataMember]
        public string Name { get => name; set => Set(ref name, value); }

        [DataMember]
        public string SerialNumber { get => serialNumber; set => Set(ref serialNumber, value); }

        [DataMember]
        public string Units { get => units; set => Set(ref units, value); }

        [DataMember]
        public int RequiredAccessLevel { get => requiredAccessLevel; set => Set(ref requiredAccessLevel, value); }

        [DataMember]
        public PowerMeterHardwareEnum HardwareType { get => hardwareType; set => Set(ref hardwareType, value); }

        [DataMember]
        public PowerMeterPurposeEnum Purpose { get => purpose; set => Set(ref purpose, value); }

        /// <summary>
        /// The board input an EthMotorBoard meter reads.
        /// </summary>
        [DataMember]
        public EthMotorBoardDiodeSocketEnum DiodeSocket { get => diodeSocket; set => Set(ref diodeSocket, value); }

        [DataMember]
        public bool IsReferenceOnly { get => isReferenceOnly; set => Set(ref isReferenceOnly, value); }

        [DataMember]
        public FullyObservableCollection<SensorLocation> Placements
        {
            get { return placements; }
            set
            {
                // Unhooking the old list first means a replaced list no longer reports into this
                // meter; null is allowed on either side.
                if (placements != null)
                {
                    placements.CollectionChanged -= Placements_Changed;
                    placements.ItemPropertyChanged -= Placements_Changed;
                }
                // There is no equality check: assigning the same list unhooks and rehooks it,
                // which leaves a single subscription, and PropertyChanged is still raised.
                placements = value;
                if (placements != null)
                {
                    placements.CollectionChanged += Placements_Changed;
                    // ItemPropertyChanged catches edits inside a placement; CollectionChanged
                    // catches adds, removes and replacements.
                    placements.ItemPropertyChanged += Placements_Changed;
                }
                OnPropertyChanged();
            }
        }

        [DataMember]
        public FullyObservableCollection<PowerMeterCalibrationCurve> CalibrationCurves
        {
            get { return calibrationCurves; }
            set
            {
                // Same rewiring as Placements: the old list is unhooked, the new one is hooked,
                // and the change is raised even for the same list.
                if (calibrationCurves != null)
                {
                    calibrationCurves.CollectionChanged -= CalibrationCurves_Changed;
                    calibrationCurves.ItemPropertyChanged -= CalibrationCurves_Changed;
                }
                calibrationCurves = value;
                if (calibrationCurves != null)
                {
                    calibrationCurves.CollectionChanged += CalibrationCurves_Changed;
                    calibrationCurves.ItemPropertyChanged += CalibrationCurves_Changed;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Takes the base EventArgs, so one method can serve both events of the list.
        /// </summary>
        private void Placements_Changed(object sender, EventArgs e)
        {
            // For example, editing one placement reports Placements as changed, not the
            // placement's own property name.
            OnPropertyChanged(nameof(Placements));
        }

        private void CalibrationCurves_Changed(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CalibrationCurves));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Default equality compares enums and numbers by value and strings ordinally.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
