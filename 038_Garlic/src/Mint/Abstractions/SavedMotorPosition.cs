/*
 * Stores a saved set of motor positions keyed by motor index, once in steps and once in units,
 * together with an identifier and the flag that chooses which set applies; Name and Folder come
 * from the base class. Every setter raises PropertyChanged only on a change, and the dictionaries
 * are compared by reference. Transfer copies another instance's values into this one, replacing
 * each dictionary with a fresh copy only when its entries differ. DeepCopy produces an independent
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Abstractions
{
    /// <summary>
    /// Positions of the motors, by motor index, saved under a name and folder. Positions are kept
    /// in steps and in units; UsePositionsInUnits says which of the two is recalled.
    /// </summary>
    [DataContract]
    public class SavedMotorPosition : SmallSavedMotorPosition
    {
        private string guid;
        [DataMember]
        public string GUID
        {
            get { return guid; }
            set
            {
                if (string.Equals(guid, value, StringComparison.Ordinal))
                    return;
                guid = value;
                OnPropertyChanged();
            }
        }

        private bool usePositionsInUnits;
        [DataMember]
        public bool UsePositionsInUnits
        {
            get { return usePositionsInUnits; }
            set
            {
                if (usePositionsInUnits == value)
                    return;
                usePositionsInUnits = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Editing the dictionary's entries in place raises no PropertyChanged; only assigning a
        /// different instance does.
        /// </summary>
        private Dictionary<int, int> motorPositions = new Dictionary<int, int>();
        [DataMember]
        public Dictionary<int, int> MotorPositions
        {
            get { return motorPositions; }
            set
            {
                if (ReferenceEquals(motorPositions, value))
                    return;
                motorPositions = value;
                OnPropertyChanged();
            }
        }

        private Dictionary<int, double> motorPositionsUnits = new Dictionary<int, double>();
        [DataMember]
        public Dictionary<int, double> MotorPositionsUnits
        {
            get { return motorPositionsUnits; }
            set
            {
                if (ReferenceEquals(motorPositionsUnits, value))
                    return;
                motorPositionsUnits = value;
                OnPropertyChanged();
            }
        }

        public SavedMotorPosition DeepCopy()
        {
            return this.DeepCloneUsingJsonSerialization();
        }

        /// <summary>
        /// Copies the serialized values of source. A dictionary is replaced only when its entries
        /// differ, so copying an unchanged position raises no PropertyChanged.
        /// </summary>
        public void Transfer(SavedMotorPosition source)
        {
            // source must not be null, because its members are read without a check.
            GUID = source.GUID;
            Name = source.Name;
            Folder = source.Folder;
            UsePositionsInUnits = source.UsePositionsInUnits;
            if (!HaveSameEntries(MotorPositions, source.MotorPositions))
                MotorPositions = source.MotorPositions == null ? null : new Dictionary<int, int>(source.MotorPositions);
            if (!HaveSameEntries(MotorPositionsUnits, source.MotorPositionsUnits))
                MotorPositionsUnits = source.MotorPositionsUnits == null ? null : new Dictionary<int, double>(source.MotorPositionsUnits);
        }

        /// <summary>
        /// Both null counts as equal and one null as unequal. Otherwise the counts must match and
        /// every key in a must map to an equal value in b. Example: {1: 100, 2: 200} and {2: 200,
        /// 1: 100} are equal, since order is ignored. For doubles the default comparer treats NaN
        /// as equal to NaN.
        /// </summary>
        private static bool HaveSameEntries<T>(Dictionary<int, T> a, Dictionary<int, T> b)
        {
            if (a == null || b == null)
                return a == b;
            return a.Count == b.Count && a.All(x => b.TryGetValue(x.Key, out T value) && EqualityComparer<T>.Default.Equals(x.Value, value));
        }
    }
}
