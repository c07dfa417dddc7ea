/*
 * UI hook that shows separation messages for an output-control view model.
 */
namespace Garlic
{
    public interface IOutputControlUIInjected
    {
        void ShowSeparationMessagesToUser(IOutputControlViewModel bindingSource);
    }
}
