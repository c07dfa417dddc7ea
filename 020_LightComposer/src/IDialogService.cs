/*
 * Lets callers await a yes or no answer from the user.
 */
using System.ServiceModel;

namespace LightComposer
{
    public interface IDialogService
    {
        System.Threading.Tasks.Task<bool> Confirm(string message, string caption = "Confirm");
    }

}
