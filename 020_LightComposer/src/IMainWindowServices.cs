/*
 * Extends IDialogService with one extra operation, RestartApplication.
 */
using System.Windows;
using LightComposer.GlobalHelpers;

namespace LightComposer
{
    public interface IMainWindowServices : IDialogService
    {
        void RestartApplication();
    }
}
