/*
 * Groups the motor position curves and messengers of one separation device and keeps each child's
 * ParentSeparationDevice pointing back at it. The constructor subscribes to both collections, so
 * every add or replace sets the parent and announces AllItems, which is rebuilt from both lists on
 * each read. PointMatches is the shared test that motor and message points call to decide whether
 * they apply to an interaction at a wavelength.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Optics after the optical device of the same Index that separate the wanted output: motors
    /// set by wavelength range and messengers that tell the user what to do.
    /// </summary>
    [DataContract]
    public class SeparationDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SeparationDevice()
        {
            // Field initializers have already created both collections, so subscribing here works.
            // Only NewItems get the parent; removed items keep whatever parent they had.
            MotorPositionCurves.CollectionChanged += (s, e) =>
            {
                // NewItems is null for a Reset such as Clear, so an empty array is used and only
                // AllItems is announced.
                foreach (SeparationMotorPositionCurve curve in (e.NewItems ?? new object[0]).OfType<SeparationMotorPositionCurve>())
                {
                    curve.ParentSeparationDevice = this;
                }
                OnPropertyChanged(nameof(AllItems));
            };
            Messengers.CollectionChanged += (s, e) =>
            {
                foreach (SeparationMessenger messenger in (e.NewItems ?? new object[0]).OfType<SeparationMessenger>())
                {
                    messenger.ParentSeparationDevice = this;
                }
                OnPropertyChanged(nameof(AllItems));
            };
        }

        [DataMember]
        public int Index
        {
            get => _index;
            set
            {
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
        public FullyObservableCollection<SeparationMotorPositionCurve> MotorPositionCurves { get; private set; } = new FullyObservableCollection<SeparationMotorPositionCurve>();

        [DataMember]
        public FullyObservableCollection<SeparationMessenger> Messengers { get; private set; } = new FullyObservableCollection<SeparationMessenger>();

        /// <summary>
        /// The motor curves followed by the messengers.
        /// </summary>
        [JsonIgnore]
        public List<object> AllItems => MotorPositionCurves.Cast<object>().Concat(Messengers).ToList();

        public static string GenerateDefaultNameFromIndex(int index)
        {
            // For example, index 2 gives "Separation device 2".
            return "Separation device " + index;
        }

        /// <summary>
        /// A point applies when its range holds the wavelength and its interaction pattern (blank
        /// for all) matches the interaction.
        /// </summary>
        internal static bool PointMatches(DoubleRange range, string pattern, string interaction, double wavelength)
        {
            // A null range never matches, whatever the pattern.
            if (range == null || !range.IsValueInRange(wavelength))
            {
                return false;
            }
            // A blank or whitespace pattern matches every interaction without calling
            // InteractionSH.
            return string.IsNullOrWhiteSpace(pattern) || InteractionSH.DoesExpandedInteractionMatch(pattern, interaction);
        }
    }
}
