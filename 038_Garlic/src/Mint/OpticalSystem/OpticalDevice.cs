/*
 * Holds one optical device's serialized index, title, interactions and neutral motor positions,
 * and raises PropertyChanged when a setter changes a value. Interactions added to the Interactions
 * collection get this device as their ParentOpticalDevice, so a curve can reach its device through
 * its interaction. FindInteraction looks an interaction up by exact type first, then by wildcard
 * pattern.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// One optical device of the chain (index 0 is the first after the pump): its interactions and
    /// the neutral positions of its motors.
    /// </summary>
    [DataContract]
    public class OpticalDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public OpticalDevice()
        {
            // Only the items in NewItems are handled: removed interactions keep their
            // ParentOpticalDevice, and a Reset from Clear carries no NewItems.
            Interactions.CollectionChanged += (s, e) =>
            {
                if (e.NewItems == null) return;
                foreach (Interaction interaction in e.NewItems.OfType<Interaction>())
                {
                    interaction.ParentOpticalDevice = this;
                }
            };
        }

        [DataMember]
        public int Index
        {
            get => _index;
            set
            {
                // Returning early on an equal value keeps PropertyChanged from firing for a set
                // that changes nothing.
                if (_index == value) return;
                _index = value;
                OnPropertyChanged();
            }
        }
        private int _index;

        [DataMember]
        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal)) return;
                _title = value;
                OnPropertyChanged();
            }
        }
        private string _title = "";

        [DataMember]
        public FullyObservableCollection<Interaction> Interactions { get; private set; } = new FullyObservableCollection<Interaction>();

        [DataMember]
        public FullyObservableCollection<NeutralMotorPosition> NeutralPositions { get; private set; } = new FullyObservableCollection<NeutralMotorPosition>();

        /// <summary>
        /// The interaction whose Type is the given one (case ignored); failing that, the first
        /// whose Type, with wildcards, matches it.
        /// </summary>
        public Interaction FindInteraction(string interactionType)
        {
            // The exact pass wins over order, so "sh-sig" finds a stored "SH-SIG" even after an
            // "@-SIG". In the wildcard pass each stored Type is the pattern. The result is null
            // when neither pass matches.
            return Interactions.FirstOrDefault(d => string.Equals(d.Type, interactionType, StringComparison.OrdinalIgnoreCase))
                   ?? Interactions.FirstOrDefault(d => InteractionSH.DoesExpandedInteractionMatch(d.Type, interactionType));
        }
    }
}
