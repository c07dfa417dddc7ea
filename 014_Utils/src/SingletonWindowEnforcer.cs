using System.Windows;

namespace Utils
{
	/// <summary>
	/// One enforcer guards one kind of window; it holds at most one tracked instance, cleared only
	/// when that same window reports closing.
	/// </summary>
	public class SingletonWindowEnforcer
	{
		public Window instance { get; private set; } = null;

		public bool constructorCall(Window newWindow, bool activateNew) {
			if (instance == null) {
				// if instance is null then cool, just set instance and say window can launch
				instance = newWindow;
				if (activateNew) {
					instance.Show();
					instance.Activate();
				}
				return true;
			}
			else {
				// if instance is not null then we are trying to open a new window while the old one is open
				// so we need to close the new window and focus the old one
				newWindow.Close();
				// Normal restores a minimized window so the following Activate can bring it
				// forward and focus it.
				instance.WindowState = WindowState.Normal;
				instance.Activate();
				return false;
			}
		}

		public void closeCall(Window closingWindow) {
			// Reference check, so a rejected duplicate closing never clears the live instance.
			if (instance == closingWindow) {
				// if the current instance is being called to close, just close it
				instance = null; // don't need to call instance.Close(), becuase that is how this method will have been reached
			}
		}
	} // end of class
} // end of namespace
