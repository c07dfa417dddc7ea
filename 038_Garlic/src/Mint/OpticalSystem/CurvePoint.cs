/*
 * One bindable, serializable curve point whose setters raise PropertyChanged only when the value
 * actually changes. Input, Output and Function are the stored data, while IsSelected also notifies
 * but is left out of the data contract.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// One point of a curve: Input is the wavelength (x), Output the value there (y). Function
    /// decides how the segment that ends at this point is filled.
    /// </summary>
    [DataContract]
    public class CurvePoint : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public CurvePoint()
        {
        }

        /// <summary>
        /// Output comes before input in the parameter list, the reverse of the property order, so
        /// callers must pass (output, input).
        /// </summary>
        public CurvePoint(double output, double input, CurveFunction function)
        {
            _output = output;
            _input = input;
            _function = function;
        }

        [DataMember]
        public double Input
        {
            get => _input;
            set
            {
                // Exact double comparison: any different value, however small the difference,
                // raises the event.
                if (_input == value) return;
                _input = value;
                OnPropertyChanged();
            }
        }
        private double _input;

        [DataMember]
        public double Output
        {
            get => _output;
            set
            {
                if (_output == value) return;
                _output = value;
                OnPropertyChanged();
            }
        }
        private double _output;

        [DataMember]
        public CurveFunction Function
        {
            get => _function;
            set
            {
                if (_function == value) return;
                _function = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// New points are linear by default, including those made by the parameterless constructor.
        /// </summary>
        private CurveFunction _function = CurveFunction.Linear;

        /// <summary>
        /// Selection in editors; not stored.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                // Raises PropertyChanged like the stored properties, so listeners must filter by
                // property name to ignore selection.
                OnPropertyChanged();
            }
        }
        private bool _isSelected;
    }
}
