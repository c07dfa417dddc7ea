/*
 * Holds a named group of saved motor positions and raises PropertyChanged when either the name or
 * the whole positions collection is replaced. Both setters compare against the current value
 * first, so reassigning an equal value stays silent. ToString exposes the name for text display.
 */
using System;
using System.Runtime.CompilerServices;
using Utils;

namespace Garlic
{
	public class SavedMotorPositionsGroup : System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
		private string _Name = "";
		private FullyObservableCollection<Mint.Abstractions.SavedMotorPosition> _Positions = new FullyObservableCollection<Mint.Abstractions.SavedMotorPosition>();


		public SavedMotorPositionsGroup(string name)
		{
			this.Name = name;
		}
		public string Name
		{
			get { return _Name; }
			set
			{
				// The comparison is ordinal, so names differing only in case count as a change and
				// raise the notification.
				if (string.Equals(_Name, value, StringComparison.Ordinal))
					return;
				_Name = value;
				this.OnPropertyChanged(nameof(Name));
			}
		}

		public FullyObservableCollection<Mint.Abstractions.SavedMotorPosition> Positions
		{
			get { return _Positions; }
			set
			{
				// Only replacing the collection raises PropertyChanged from this class; adding or
				// editing items does not pass through this setter.
				if (object.Equals(this.Positions, value))
					return;
				_Positions = value;
				OnPropertyChanged(nameof(Positions));
			}
		}

		/// <summary>
		/// A group rendered as text, for example in a list, shows its Name; a null Name yields
		/// null.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
	}
}
