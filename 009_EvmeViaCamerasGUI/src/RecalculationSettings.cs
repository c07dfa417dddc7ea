using EvmeVia.Cameras.GUI;
using EvmeVia.Cameras.GUI.Beamprofiler2;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvmeVia.Cameras.GUI
{
    /// <summary>
    /// Recalculation settings class
    /// </summary>
    public class RecalculationSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Informs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes <see cref="PropertyChanged"/> event whenever a property value is changed.
        /// </summary>
        /// <param name="propertyName">Name of the property, which raised the event.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Available recalculation functions
        /// </summary>
        public ObservableCollection<IRecalculationFunction> Functions { get => this.functions; protected set {
                // The setter is protected, so only derived classes can replace the collection.
                // Assigning the same reference raises no event.
                if (Equals(Functions, value))
                    return;

                this.functions = value;
                OnPropertyChanged(nameof(Functions));
            }
        }
        private ObservableCollection<IRecalculationFunction> functions = new ObservableCollection<IRecalculationFunction>();

        /// <summary>
        /// Going to be selected function
        /// </summary>
        public IRecalculationFunction SelectedFunction { get => this.selectedFunction; set {
                // There is no check that the value is an entry of Functions, and null is accepted.
                if (Equals(this.selectedFunction, value))
                    return;

                this.selectedFunction = value;
                OnPropertyChanged(nameof(SelectedFunction));
            }
        }
        /// <summary>
        /// Currently selected function
        /// </summary>
        private IRecalculationFunction selectedFunction;

        /// <summary>
        /// Recalculation settings constructor
        /// </summary>
        public RecalculationSettings()
        {
            // Get available functions
            Functions.Add(new NoneRacalculationFunction() { FriendlyName = "None" } );
            // Add order sets the list order. The first entry, "None", becomes the initial
            // selection, so images start out unremapped.
            Functions.Add(new PseudologarithmRacalculationFunction() { FriendlyName = "Pseudologarithm" } );
            Functions.Add(new PowerRecalculationFunction() { FriendlyName = "Power" } );

            // Select first function
            SelectedFunction = Functions.FirstOrDefault();
        }
    }

    /// <summary>
    /// Basic recalculation function
    /// </summary>
    public abstract class RecalculationFunctionBase : INotifyPropertyChanged, IRecalculationFunction
    {
        /// <summary>
        /// Function name shown in UI
        /// </summary>
        public string FriendlyName { get => this.friendlyName; set
            {
                // The comparison is ordinal, so a change of letter case alone counts as a change
                // and raises the event.
                if (string.Equals(this.friendlyName, value, StringComparison.Ordinal))
                    return;

                this.friendlyName = value;
                OnPropertyChanged(nameof(FriendlyName));
            }
        }
        private string friendlyName;

        /// <summary>
        /// Informs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes <see cref="PropertyChanged"/> event whenever a property value is changed.
        /// </summary>
        /// <param name="propertyName">Name of the property, which raised the event.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Function to calculate normalized recalculated value
        /// </summary>
        /// <param name="x">Color intensity</param>
        /// <returns>New color intensity</returns>
        public abstract byte Calculate(byte x);
    }
}
