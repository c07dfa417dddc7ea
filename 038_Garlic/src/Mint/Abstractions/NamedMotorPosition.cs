/*
 * Holds one named motor position, a name, short name and integer position, with change
 * notifications for binding, and tracks whether the motor currently sits there. The active flag is
 * kept in a private property that notifies both public views, IsActive and IsActivePseudoCommand;
 * both setters hand the position to PositionSetter when one is assigned, and
 * LetKnowAboutActualPosition recomputes the flag from a reported position. The same tab-separated
 * text that ToString writes is parsed back by FromTabulatedString and compared by IsSameAs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using Utils;

namespace Mint.Abstractions
{
    /// <summary>
    /// Under data-contract serialization only the three DataMember properties are written, so
    /// Index, IsSelected, the active flag and PositionSetter are not part of the contract.
    /// </summary>
    [DataContract]
    public class NamedMotorPosition : INotifyPropertyChanged
    {


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                if (string.Equals(_Name, value, StringComparison.Ordinal))
                {
                    return;
                }
                else
                {
                    _Name = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// FromTabulatedString counts the fields of a default instance, so this default text must
        /// stay free of tabs.
        /// </summary>
        string _Name = "Untitled";

        [DataMember]
        public string ShortName
        {
            get
            {
                return _ShortName;
            }
            set
            {
                if (string.Equals(_ShortName, value, StringComparison.Ordinal))
                {
                    return;
                }
                else
                {
                    _ShortName = value;
                    OnPropertyChanged();
                }
            }
        }
        string _ShortName = "";

        [DataMember]
        public int Position
        {
            get
            {
                return _Position;
            }
            set
            {
                if (_Position != value)
                {
                    _Position = value;
                    OnPropertyChanged();
                }
            }
        }
        int _Position;

        public int Index
        {
            get
            {
                return _Index;
            }
            set
            {
                if (_Index != value)
                {
                    _Index = value;
                    OnPropertyChanged();
                }
            }
        }
        int _Index;

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                if (_IsSelected != value)
                {
                    _IsSelected = value;
                    OnPropertyChanged();
                }
            }
        }
        bool _IsSelected;

        /// <summary>
        /// Writes through here notify IsActive and IsActivePseudoCommand as well, so bindings on
        /// either view refresh together.
        /// </summary>
        bool _IsActive
        {
            get
            {
                return __IsActive;
            }
            set
            {
                if (__IsActive != value)
                {
                    __IsActive = value;
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(IsActivePseudoCommand));
                    OnPropertyChanged(nameof(_IsActive));
                }
            }
        }
        bool __IsActive;

        public Action<int> PositionSetter
        {
            get;
            set;
        }

        public bool IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                // A false value is never stored here, and neither is true without a
                // PositionSetter; the notification still fires, so a bound control rereads and
                // shows the unchanged flag.
                if (IsActive != value)
                {
                    // If-statement prevents us from going into an infinite loop between setting the IsActive value of all other motor 
                    // positions and itself.
                    if (value && PositionSetter != null)
                    {
                        _IsActive = value;
                        PositionSetter(Position);
                    }
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A pseudo command used in silent toggle buttons.
        /// </summary>
        /// <remarks>The <see cref="IsActive"/> property can't be assigned to such a pseudo command because it instantly reverts the value. </remarks>
        public bool IsActivePseudoCommand
        {
            get
            {
                return _IsActive;
            }
            set
            {
                // Unlike IsActive, either value is stored, and PositionSetter is called even when
                // the value is false.
                if (PositionSetter != null)
                {
                    _IsActive = value;
                    PositionSetter(Position);
                }
                OnPropertyChanged();
            }
        }

        public void LetKnowAboutActualPosition(double position)
        {
            // Exact comparison of a double with the int position: 12.0 makes this entry active,
            // 12.4 does not.
            _IsActive = position == Position;
            return;
        }

        public NamedMotorPosition DeepClone()
        {
            return JsonSerializationHelpers.DeepCloneUsingJsonSerialization<NamedMotorPosition>(this);
        }

        public override string ToString()
        {
            return Name + "\t" + ShortName + "\t" + Position;
        }

        public static NamedMotorPosition FromTabulatedString(string text)
        {
            var tabChar = '\t';
            // A default instance prints as "Untitled", an empty short name and 0, which splits
            // into three fields.
            var fieldCount = new NamedMotorPosition().ToString().Split(tabChar).Count();
            var sl = text.Split(tabChar).ToList();
            // A name or short name that contains a tab yields more than three fields, so such a
            // line is rejected.
            if(sl.Count != fieldCount)
            {
                return null;
            }
            try
            {
                // The position is parsed with the current culture and rounded with the default
                // midpoint rule, so 12.6 becomes 13 and 12.5 becomes 12.
                return new NamedMotorPosition() { 
                    Name = sl[0], 
                    ShortName = sl[1], 
                    Position = (int)Math.Round(double.Parse(sl[2])) // helps converting *.orco files to mint holder files.
                };
            }
            catch(Exception ex)
            {
                // A parse failure is logged and reported as null, the same result as a wrong field
                // count.
                exceptionLogger.logException(ex);
                return null;
            }
        }

        public bool IsSameAs(NamedMotorPosition item)
        {
            // Only name, short name and position take part, so index, selection and active state
            // are ignored.
            var ts1 = item.ToString();
            var ts2 = this.ToString();
            return ts1 == ts2;
        }
    }
}
