/*
 * Two immutable result types for setting a wavelength. One carries a title, a message and whether
 * other interactions remain usable when a wavelength can't be set. The other pairs a calculation
 * result with whether waiting afterwards failed.
 */
using Mint.Services;

namespace Garlic
{
    public class WavelengthCantBeSetMessage
    {
        public string Title { get; }
        public string Message { get; }
        public bool CanUseOtherInteractions { get; }

        public WavelengthCantBeSetMessage(string title, string message, bool canUseOtherInteractions)
        {
            Title = title;
            Message = message;
            CanUseOtherInteractions = canUseOtherInteractions;
        }
    }

    public class SetWavelengthAndWaitResult
    {
        public WavelengthCalculationResult SettingResult { get; }
        public bool FailedWhileWaiting { get; }

        /// <summary>
        /// Success needs a non-null result that itself succeeded and no failure while waiting. A
        /// null SettingResult counts as failure rather than throwing.
        /// </summary>
        public bool IsSuccess => SettingResult != null && SettingResult.IsSuccess && !FailedWhileWaiting;

        public SetWavelengthAndWaitResult(WavelengthCalculationResult settingResult, bool failedWhileWaiting)
        {
            SettingResult = settingResult;
            FailedWhileWaiting = failedWhileWaiting;
        }
    }
}
