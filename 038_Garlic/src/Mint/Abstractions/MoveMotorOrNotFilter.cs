/*
 * Holds one per-motor choice: the motor's index, a display title and whether that motor is moved.
 * Each value is serialized and raises PropertyChanged only when it changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    /// <summary>
    /// Whether recalling a saved position moves the motor with this index.
    /// </summary>
    [DataContract]
    public class MoveMotorOrNotFilter : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Leaves Index at 0, Title null and Move false.
        /// </summary>
        public MoveMotorOrNotFilter()
        {
        }

        /// <summary>
        /// Sets through the properties, so notices are raised, though no handler can be attached
        /// yet.
        /// </summary>
        public MoveMotorOrNotFilter(int index, string title)
        {
            Index = index;
            Title = title;
        }

        private int index;
        [DataMember]
        public int Index
        {
            get { return index; }
            set
            {
                if (index == value)
                    return;
                index = value;
                OnPropertyChanged();
            }
        }

        private string title;
        [DataMember]
        public string Title
        {
            get { return title; }
            set
            {
                // Ordinal comparison, so titles that differ only in case still count as a change.
                if (string.Equals(title, value, StringComparison.Ordinal))
                    return;
                title = value;
                OnPropertyChanged();
            }
        }

        private bool move;
        [DataMember]
        public bool Move
        {
            get { return move; }
            set
            {
                if (move == value)
                    return;
                move = value;
                OnPropertyChanged();
            }
        }
    }
}
