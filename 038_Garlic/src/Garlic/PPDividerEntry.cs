/*
 * Represents one selectable divider value with an access key and a selection callback. Setting
 * IsActive to true, directly or through ActivateCommand, calls the SetAction callback with this
 * entry before marking it active. LetMeKnowActualDivider sets the active flag from a given divider
 * without calling the callback, and raises the same change notices. The callback must be supplied
 * through the constructor or Initialize before an entry is activated, because IsActive invokes it
 * unconditionally.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows.Input;
using WinTopas4;

namespace Garlic
{
    /// <summary>
    /// Only Divider is a data member, so the access key, the callback and the flags are not
    /// serialized and must come from Initialize.
    /// </summary>
    [DataContract]
    public class PPDividerEntry : INotifyPropertyChanged
    {
        public PPDividerEntry(int divider,string accessKey, Action<PPDividerEntry> setAction)
        {
            Initialize(divider, accessKey, setAction);
            // The command ignores its bool parameter and always requests activation through the
            // IsActive setter.
            ActivateCommand = new RelayCommand<bool>(() => { IsActive = true; });
        }
        
        public void Initialize(int divider, string accessKey, Action<PPDividerEntry> setAction)
        {
            this.Divider = divider;
            this.AccessKey = accessKey;
            this.SetAction = setAction;
            // IsInitialized only becomes true here; nothing resets it.
            this.IsInitialized = true;
        }
        /// <summary>
        /// This path leaves SetAction unset until Initialize is called.
        /// </summary>
        public PPDividerEntry() { ActivateCommand = new RelayCommand<bool>(() => { IsActive = true; }); }
        public void LetMeKnowActualDivider(int divider)
        {
            // Writes the backing property directly, so SetAction is not re-entered. For example,
            // with Divider 4, a call with 4 marks the entry active and a call with 2 clears it.
            _IsActive = (divider == Divider);
        }

        #region INotifyPropertyChanged Members    
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
        #endregion

        Action<PPDividerEntry> SetAction
        {
            get { return setAction; }
            set
            {
                if (Object.Equals(this.SetAction, value))
                    return;
                setAction = value;
                RaisePropertyChanged(PropertyChangeNotices.SetAction);
            }
        }
        [DataMember]
        public int Divider
        {
            get { return divider; }
            set
            {
                if (divider == value)
                    return;
                divider = value;
                // ValueToBind is derived from Divider, so its notice is raised together with the
                // Divider notice.
                RaisePropertyChanged(PropertyChangeNotices.ValueToBind);
                RaisePropertyChanged(PropertyChangeNotices.Divider);
            }
        }
        public string AccessKey
        {
            get { return accessKey; }
            set
            {
                if (String.Equals(accessKey, value, StringComparison.Ordinal))
                    return;
                accessKey = value;
                RaisePropertyChanged(PropertyChangeNotices.AccessKey);
            }
        }
        public bool IsInitialized
        {
            get { return isInitialized; }
            private set
            {
                if (isInitialized == value)
                    return;
                isInitialized = value;
                RaisePropertyChanged(PropertyChangeNotices.IsInitialized);
            }
        }

        bool _IsActive
        {
            get { return isActive; }
            set
            {
                if (isActive == value)
                    return;
                isActive = value;
                RaisePropertyChanged(PropertyChangeNotices.IsActive);
                // Two notices are raised for one change, one under each name.
                RaisePropertyChanged(PropertyChangeNotices._IsActive);

            }
        }

        public ICommand ActivateCommand { get; }
        public bool IsActive
        {
            get { return _IsActive; }
            set
            {
                if (IsActive == value)
                    return;
                // Only activation changes state. Setting false leaves the flag as it is and only
                // re-raises the IsActive notice.
                if(value == true)
                {
                    // The callback runs while the flag is still false. If it calls
                    // LetMeKnowActualDivider with this divider, the flag is already true by the
                    // next line, which then does nothing.
                    SetAction(this);
                    _IsActive = value;
                }
                RaisePropertyChanged(PropertyChangeNotices.IsActive);
            }
        }

        Action<PPDividerEntry> setAction;
        bool isInitialized;
        bool isActive;
        /// <summary>
        /// Defaults before Initialize: an entry built without arguments shows "1" through
        /// ValueToBind.
        /// </summary>
        int divider = 1;
        string accessKey = "";


        #region values to bind
        public string ValueToBind
        {
            get
            {
                // Formats with the current culture, for example 8 becomes "8".
                return Divider.ToString();
            }
        }
        #endregion

    }
}
