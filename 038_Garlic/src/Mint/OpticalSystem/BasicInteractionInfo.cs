/*
 * Holds one interaction offered for output selection as a bindable, serializable object. Each
 * setter raises PropertyChanged only when the value really differs, so bindings and change
 * observers see real changes only.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// An interaction as offered for setting the output: Type is the full (expanded) interaction,
    /// BaseType the configured interaction it comes from, OutputRange what the whole chain can
    /// give.
    /// </summary>
    [DataContract]
    public class BasicInteractionInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public string Type
        {
            get => _type;
            set
            {
                // Ordinal comparison, so a change in letter case alone counts as a change and
                // raises the event.
                if (string.Equals(_type, value, StringComparison.Ordinal)) return;
                _type = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Type and BaseType both start as InteractionSH.Non rather than null.
        /// </summary>
        private string _type = InteractionSH.Non;

        [DataMember]
        public string BaseType
        {
            get => _baseType;
            set
            {
                if (string.Equals(_baseType, value, StringComparison.Ordinal)) return;
                _baseType = value;
                OnPropertyChanged();
            }
        }
        private string _baseType = InteractionSH.Non;

        [DataMember]
        public string Description
        {
            get => _description;
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                _description = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        private string _description = "";

        [DataMember]
        public DoubleRange OutputRange
        {
            get => _outputRange;
            set
            {
                // Compared by reference: assigning an equal but distinct DoubleRange instance
                // still raises the event.
                if (ReferenceEquals(_outputRange, value)) return;
                _outputRange = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Starts as DoubleRange.EmptyRange, so an unset range reads as empty rather than null.
        /// </summary>
        private DoubleRange _outputRange = DoubleRange.EmptyRange;

        [DataMember]
        public bool CanMeasureBackground
        {
            get => _canMeasureBackground;
            set
            {
                // Plain value comparison for the flags; setting the same value is silent.
                if (_canMeasureBackground == value) return;
                _canMeasureBackground = value;
                OnPropertyChanged();
            }
        }
        private bool _canMeasureBackground;

        [DataMember]
        public bool IsForIndirectUseOnly
        {
            get => _isForIndirectUseOnly;
            set
            {
                if (_isForIndirectUseOnly == value) return;
                _isForIndirectUseOnly = value;
                OnPropertyChanged();
            }
        }
        private bool _isForIndirectUseOnly;
    }
}
