/*
 * Provides ready PropertyChangedEventArgs instances whose PropertyName is the field's own name
 * through nameof, for code that raises changes to pass instead of creating new arguments. One
 * instance can serve every raise because PropertyName is read-only.
 */
using System.ComponentModel;

namespace WinTopas4
{
    /// <summary>
    /// One shared event argument per property name, so raising a change allocates nothing.
    /// </summary>
    public static class PropertyChangeNotices
    {
        public static readonly PropertyChangedEventArgs SetAction = new PropertyChangedEventArgs(nameof(SetAction));
        public static readonly PropertyChangedEventArgs ValueToBind = new PropertyChangedEventArgs(nameof(ValueToBind));
        public static readonly PropertyChangedEventArgs Divider = new PropertyChangedEventArgs(nameof(Divider));
        public static readonly PropertyChangedEventArgs AccessKey = new PropertyChangedEventArgs(nameof(AccessKey));
        public static readonly PropertyChangedEventArgs IsInitialized = new PropertyChangedEventArgs(nameof(IsInitialized));
        public static readonly PropertyChangedEventArgs IsActive = new PropertyChangedEventArgs(nameof(IsActive));
        /// <summary>
        /// Names the property "_IsActive", with the underscore, which listeners see as a different
        /// property from IsActive.
        /// </summary>
        public static readonly PropertyChangedEventArgs _IsActive = new PropertyChangedEventArgs(nameof(_IsActive));
        public static readonly PropertyChangedEventArgs LaserControllerType = new PropertyChangedEventArgs(nameof(LaserControllerType));
        public static readonly PropertyChangedEventArgs IPAddress = new PropertyChangedEventArgs(nameof(IPAddress));
        public static readonly PropertyChangedEventArgs LaserName = new PropertyChangedEventArgs(nameof(LaserName));
    }
}
