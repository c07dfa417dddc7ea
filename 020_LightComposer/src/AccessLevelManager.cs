using System.Threading.Tasks;
using PropertyChanged;
using Serilog;

namespace LightComposer
{
    /// <summary>
    /// The access level of the person at the program. The same rule as Garlic's: no password is
    /// known here, so an empty password gives the user level and any other one is refused.
    /// Engineering mode is level 100 and above.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class AccessLevelManager
    {
        public const int UserLevel = 0;

        public const int EngineeringLevel = 100;

        public int AccessLevel { get; set; } = UserLevel;

        public bool HasAtLeastLevel100 => AccessLevel >= EngineeringLevel;

        public string CurrentAccessLevelName => AccessLevel >= EngineeringLevel ? "Engineering" : "User";

        public void SetInitialAccessLevel()
        {
            AccessLevel = UserLevel;
        }

        /// <summary>
        /// True when the password was accepted and the level set.
        /// </summary>
        public Task<bool> TrySetAccessLevelAsync(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                AccessLevel = UserLevel;
                Log.Information("Access level set to {level}", CurrentAccessLevelName);
                return Task.FromResult(true);
            }

            Log.Warning("Access level password was refused");
            return Task.FromResult(false);
        }
    }
}
