/*
 * Tracks errors filed by named reporters and exposes them for data binding. Callers report each
 * check through CheckIfNoError: a failed condition records the error unless that reporter already
 * has a matching one, and a passing condition clears everything that reporter filed. Each change
 * raises property notifications for the list, count, flag and combined message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LightComposer.ErrorChecker
{
    public class ErrorChecker : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke((object) this, new PropertyChangedEventArgs(propertyName));

        public event EventHandler<ErrorAddedEventArgs> ErrorAdded;

        List<Error> errors = new List<Error>();

        public bool AreThereAnyErrors => Errors.Count > 0;

        public int ErrorCount => Errors.Count;

        public List<Error> Errors
        {
            get => errors;
            set
            {
                // List<T> does not override Equals, so this is a reference check: assigning the
                // same list instance raises no notifications.
                if (Equals((object) Errors, (object) value))
                    return;
                this.errors = value;
                OnPropertyChanged("AreThereAnyErrors");
                OnPropertyChanged("ErrorCount");
                OnPropertyChanged("ErrorMessage");
                OnPropertyChanged("Errors");
            }
        }

        public string ErrorMessage
        {
            get
            {
                var errorString = "";
                this.Errors.ForEach(d =>
                {
                    // Numbers entries from one, so messages A and B give "1. A\n2. B" once the
                    // trailing newline is trimmed.
                    errorString += (this.Errors.IndexOf(d) + 1) + ". " + d.Message + "\n";
                });
                errorString = errorString.TrimEnd('\n'); // remove newline chars from end of the last error string item
                return errorString;
            }
        }

        /// <summary>
        /// Needed because adding to or removing from the list in place bypasses the Errors setter
        /// and its notifications.
        /// </summary>
        private void NotifyAllProps()
        {
            OnPropertyChanged("Errors");
            OnPropertyChanged("ErrorMessage");
            OnPropertyChanged("ErrorCount");
            OnPropertyChanged("AreThereAnyErrors");
        }

        public void CheckIfNoError(bool condition, string errorMessage, string reporter)
        {
            if (!condition)
            {
                // Matching is by substring, so an existing message from the same reporter that
                // contains the new text blocks it.
                var dupl = Errors.FirstOrDefault(e => e.Reporter == reporter && e.Message.Contains(errorMessage));
                if (dupl != null) return; //dont add dupes

                Errors.Add(new Error {Message = errorMessage, Reporter = reporter});
                ErrorAdded?.Invoke(this, new ErrorAddedEventArgs(errorMessage));
                NotifyAllProps();
            }
            else
            {
                // Clears every error this reporter filed, not only the one matching errorMessage.
                var callerErrorRemoved = Errors.RemoveAll(d => d.Reporter == reporter);
                if (callerErrorRemoved != 0)
                    NotifyAllProps();
            }
        }
    }
}
