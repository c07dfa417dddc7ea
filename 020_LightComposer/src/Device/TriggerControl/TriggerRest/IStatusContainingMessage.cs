/*
 * Contract for messages that carry a success flag and error text, both settable.
 */
namespace LightComposer.Device.TriggerControl.TriggerRest
{
    public interface IStatusContainingMessage
    {
        string Error { get; set; }

        bool IsSuccessful { get; set; }
    }
}
