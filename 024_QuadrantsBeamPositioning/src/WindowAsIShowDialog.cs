/*
 * Adapts a MetroWindow to the IShowDialog interface by sending each request to a MahApps
 * DialogManager message or input dialog shown on that window.
 */
using System.Threading.Tasks;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

internal class WindowAsIShowDialog : Garlic.IShowDialog
{
	private MetroWindow Window { get; }

	public WindowAsIShowDialog(MetroWindow window)
	{
		Window = window;
	}

	public async Task<bool> AskForConfirmationAsync(string title, string message = "")
	{
		// Only the affirmative button yields true; the negative button yields false.
		return (await DialogManager.ShowMessageAsync(Window, title, message, MessageDialogStyle.AffirmativeAndNegative)) == MessageDialogResult.Affirmative;
	}

	public async Task ShowInformationAsync(string title, string message = "")
	{
		await DialogManager.ShowMessageAsync(Window, title, message, MessageDialogStyle.Affirmative);
	}

	public async Task ShowErrorAsync(string message)

	{
		await DialogManager.ShowMessageAsync(Window, "Error", message, MessageDialogStyle.Affirmative);
	}

	public async Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "")
	{
		// Returns whatever the input dialog returns, with its text box prefilled from defaultText.
		return await DialogManager.ShowInputAsync(Window, title, message, new MetroDialogSettings { DefaultText = defaultText });
	}
}
