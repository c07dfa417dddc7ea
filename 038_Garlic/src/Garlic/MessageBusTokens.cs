/*
 * String tokens that name message-bus events.
 */
namespace Garlic
{
    public static class MessageBusTokens
    {
        /// <summary>
        /// Because these are const, each value is copied into every compiled caller, so changing
        /// one means rebuilding those callers.
        /// </summary>
        public const string MotorFocused = "MotorFocused";
        public const string MotorUnFocused = "MotorUnFocused";
        public const string ApplicationClosing = "ApplicationClosing";
        public const string OpticalDevicesLoaded = "OpticalDevicesLoaded";
        public const string MotorsLoaded = "MotorsLoaded";
        public const string AccessLevelChanged = "AccessLevelChanged";
    }
}
