using System;
using System.Windows.Input;

namespace WinTopas4
{
    /// <summary>
    /// A command that runs its action whenever it is executed; the parameter, of type T, is not
    /// passed to an action that takes none.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;

        public RelayCommand(Action execute)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));
            this.execute = _ => execute();
        }

        /// <summary>
        /// Never raised: the command can always execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter is T value ? value : default(T));
        }
    }
}
