/*
 * Holds a named group of interaction strings, raises PropertyChanged when Name or the list
 * instance is replaced, and renders itself as JSON text through ToString.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Garlic
{
    public class InteractionGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                // Ordinal, case-sensitive comparison: assigning the same name raises nothing,
                // while "a" to "A" does raise a change.
                if (string.Equals(_name, value, StringComparison.Ordinal))
                    return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private List<string> _interactions = new List<string>();
        public List<string> Interactions
        {
            get { return _interactions; }
            set
            {
                // List<string> compares by reference here, so adding items to the current list
                // raises no notice; only assigning a different list instance does.
                if (object.Equals(Interactions, value))
                    return;
                _interactions = value;
                OnPropertyChanged(nameof(Interactions));
            }
        }


        public InteractionGroup(string name)
        {
            this.Name = name;
        }

        public override string ToString()
        {
            // Newtonsoft serializes the public properties, so the text is a JSON object with Name
            // and the Interactions array.
            return JsonConvert.SerializeObject(this);
        }
    }
}
