/*
 * Shows a WPF list of the properties where an imported MotorData differs from the motor held by
 * the MotorClientViewModel data context, and lets the user choose which ones to copy over. The
 * constructor binds the commands, stores the new data, sets the data context and then calls
 * SetupGui. SetupGui uses reflection to add one row to mainGrid per differing property: a name, a
 * toggle switch tagged with that property name, the current value and the new value. The select
 * and unselect commands switch every toggle on or off. The set command applies each property whose
 * toggle is on, appending items for NamedPositions and ForbiddenRanges and assigning the value for
 * any other property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Mint.Abstractions;
using Mint.Services;

using MahApps.Metro.Controls;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;

using WpfAutoGrid;

namespace Garlic
{
    public partial class MotorImportPropertiesSelector : UserControl, INotifyPropertyChanged
    {

		#region PROPERTY: NewMotorData  [readonly]
		MotorData newMotorData;

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged ( [ System.Runtime.CompilerServices.CallerMemberName ] string propertyName = null ) => this.PropertyChanged?.Invoke ( this, new PropertyChangedEventArgs ( propertyName ) );

		/// <summary>
		/// The setter raises PropertyChanged only when the new value differs according to
		/// Object.Equals.
		/// </summary>
		MotorData NewMotorData
		{
			get => this.newMotorData;
            set
            {
                if ( Object.Equals ( this.newMotorData, value) ) return;

                this.newMotorData = value;
                this.OnPropertyChanged();
            }
		}
		#endregion

		#region PROPERTY: HasAnyChanges
		bool hasAnyChanges;
		/// <summary>
		/// Written once, at the end of SetupGui: true when at least one row was added.
		/// </summary>
		public bool HasAnyChanges
		{
			get => this.hasAnyChanges;
			private set
			{
				if ( this.hasAnyChanges == value ) return;

				this.hasAnyChanges = value;
				this.OnPropertyChanged ();
			}
		}
		#endregion

		/// <summary>
		/// This is null when DataContext is not a MotorClientViewModel; SetupGui and the set
		/// command both dereference it.
		/// </summary>
		public MotorClientViewModel ActualDataContext => this.DataContext as MotorClientViewModel;









		void SetupGui()
        {
			int numChanges = 0;
			var propertiesOfNewMotorData = this.NewMotorData.GetType ().GetProperties ();
			var propertiesOfActualMotor = this.ActualDataContext.Motor.GetType ().GetProperties ();



			// A row is skipped when the motor lacks the property or has no public setter for it,
			// when the two values are equal, or when the name is in the exclusion list.
			// NamedPositions and ForbiddenRanges skip the setter check because their items are
			// appended rather than assigned.
			void addRow ( string name )
			{
				// special setup for other collection properties
				bool isItemsSourceOrFilter = name == nameof(MotorData.NamedPositions) || name == nameof(MotorData.ForbiddenRanges);

				// check whether motor client has propery as well - and whether yes - whether we can modify this property (i.e. has 'set')
				if ( !isItemsSourceOrFilter )
				{
					var motorPropertyInfo = propertiesOfActualMotor.FirstOrDefault ( x => x.Name == name );
					if ( motorPropertyInfo == null || motorPropertyInfo.GetSetMethod () == null ) return;
				}


				// A missing property or a throwing getter reads as null, so two such failures
				// count as equal and add no row.
				var x1 = GetPropValue ( this.ActualDataContext.Motor, name );
				var x2 = GetPropValue ( this.NewMotorData, name );

				//no changes
				if ( Object.Equals ( x1, x2 ) ) return;

				//properties that we want to exclude anyways
				if ( name == "SuperUnitsCalculator" || name == "TargetPosition" || name == "TargetPositionInUnits" || name == "TargetPositionInSuperUnits" || name == "Index" ) return;



				string s2;
				string s3;

				if ( isItemsSourceOrFilter )
				{
					// Collections are shown by size only. For example, 3 current positions and 5
					// imported ones give "3 items" and "5 items".
					s2 = (x1 as System.Collections.Generic.IEnumerable<object>).Count().ToString() + " items";
					s3 = (x2 as System.Collections.Generic.IEnumerable<object>).Count().ToString() + " items";
				}
				else
				{
					s2 = x1?.ToString ();
					s3 = x2?.ToString ();
				}
			


				var tb1 = new TextBlock () { Text = name };
				var tb2 = new TextBlock () { Text = s2 };
				var tb3 = new TextBlock () { Text = s3 };
				// The property name stored in DataContext is how the set command later finds which
				// property this switch stands for.
				var toggle = new ToggleSwitch () { OnContent = "", OffContent = "", DataContext = name };
				toggle.KeyDown += Switcher_KeyDown;


				// disable tabstop for all textblocks
				KeyboardNavigation.SetIsTabStop ( tb1, false );
				KeyboardNavigation.SetIsTabStop ( tb2, false );
				KeyboardNavigation.SetIsTabStop ( tb3, false );
				// Only the switch is a tab stop, so Tab moves from one row's switch to the next.
				KeyboardNavigation.SetIsTabStop ( toggle, true );


				// Each row adds four children in the order name, switch, current value, new value.
				numChanges++;
				this.mainGrid.Children.Add ( tb1 );
				this.mainGrid.Children.Add ( toggle );
                this.mainGrid.Children.Add ( tb2 );
                this.mainGrid.Children.Add ( tb3 );

                return;
			}

			foreach ( var p in propertiesOfNewMotorData )
			{
				addRow ( p.Name ); 
			}



			// flag whether there are any changes
			this.HasAnyChanges = numChanges > 0;
        }

		void Switcher_KeyDown ( object sender, KeyEventArgs e )
		{
			var targetSwitcher = (MahApps.Metro.Controls.ToggleSwitch)sender;
			if ( e.Key == Key.Return ) targetSwitcher.IsOn = !targetSwitcher.IsOn;
		}

		/// <summary>
		/// Returns null both for a missing property and for a getter that throws, so callers cannot
		/// tell these cases from a real null.
		/// </summary>
		static object GetPropValue ( object src, string propName )
        {
			try
			{
				var pinfo = src.GetType ().GetProperty ( propName );
				if ( pinfo == null ) return null;

				return pinfo.GetValue ( src, null );
			}
			catch ( Exception )
			{
				return null;
			}
        }











		/// <summary>
		/// The ICommand is produced from ExecuteMethod by the PostSharpCommand attribute and is
		/// bound by BindCommands in the constructor.
		/// </summary>
		[Utils.PostSharpCommand(ExecuteMethod = nameof(MotorImportPropertiesSelector_SetSelectedValues))]
		public ICommand SetSelectedValuesCommand { get; private set; }

        public void MotorImportPropertiesSelector_SetSelectedValues()
        {
			var propertiesOfNewMotorData = this.NewMotorData.GetType ().GetProperties ();
			var propertiesOfActualMotor = this.ActualDataContext.Motor.GetType ().GetProperties ();

			// Only switches that are on are applied. A name that either type no longer has is
			// skipped.
			foreach ( var item1 in this.mainGrid.Children )
			{
				if ( item1 is MahApps.Metro.Controls.ToggleSwitch toggleSwitch )
				{
					if ( toggleSwitch.IsOn )
					{
						var name = toggleSwitch.DataContext as string;
						var motorPropertyInfo = propertiesOfActualMotor.FirstOrDefault ( x => x.Name == name );
						var newMotorDataPropertyInfo = propertiesOfNewMotorData.FirstOrDefault ( x => x.Name == name );
						if ( newMotorDataPropertyInfo == null || motorPropertyInfo == null ) continue;

						// add stuff to collection
						if ( newMotorDataPropertyInfo.Name == nameof(MotorData.NamedPositions) || newMotorDataPropertyInfo.Name == nameof ( MotorData.ForbiddenRanges ) )
                        {
							// Imported items are appended to the view model's local list and the
							// list is then sent to the server. Existing items stay, so repeating
							// the import adds the same items again.
							if ( newMotorDataPropertyInfo.Name == nameof ( MotorData.NamedPositions ) )
							{
								this.AddToCollection<NamedMotorPosition> ( newMotorDataPropertyInfo.Name, this.ActualDataContext.NamedPositionsLocal );
								this.ActualDataContext.SendNamedPositionsToServer ();
							}
							if ( newMotorDataPropertyInfo.Name == nameof ( MotorData.ForbiddenRanges ) )
							{
								this.AddToCollection<ForbiddenMotorPositionRange> ( newMotorDataPropertyInfo.Name, this.ActualDataContext.ForbiddenRangesLocal );
								this.ActualDataContext.SendForbiddenRangesToServer ();
							}
						}
						// normal value assignment
						else 
                        {
							// Scalar values are copied by reflection. A null value results if the
							// getter on the new data throws.
							motorPropertyInfo.SetValue ( this.ActualDataContext.Motor, GetPropValue ( this.NewMotorData, name ) );
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds every item from the named property of the new data to target, keeping the items
		/// already in it.
		/// </summary>
		void AddToCollection<T>(string name, IList<T> target)
        {
			var newItems = GetPropValue ( this.NewMotorData, name ) as IEnumerable<T>;
			foreach ( var newItem in newItems ) target.Add ( newItem );
        }












		[Utils.PostSharpCommand(ExecuteMethod = nameof(MotorImportPropertiesSelector_SelectAllPropertiesToSet))]
		public ICommand SelectAllPropertiesToSetCommand { get; private set; }

		/// <summary>
		/// Switches every row on. Nothing is applied until the set command runs.
		/// </summary>
		public void MotorImportPropertiesSelector_SelectAllPropertiesToSet()
        {
			foreach ( var item1 in this.mainGrid.Children )
			{
				if ( item1 is MahApps.Metro.Controls.ToggleSwitch toggleSwitch )
				{
					toggleSwitch.IsOn = true;
				}
			}
		}











		[Utils.PostSharpCommand(ExecuteMethod = nameof(MotorImportPropertiesSelector_UnSelectAllPropertiesToSet))]
		public ICommand UnSelectAllPropertiesToSetCommand { get; private set; }

		/// <summary>
		/// Switches every row off, so the set command then changes nothing.
		/// </summary>
		public void MotorImportPropertiesSelector_UnSelectAllPropertiesToSet()
        {
			foreach ( var item1 in this.mainGrid.Children )
			{
				if ( item1 is MahApps.Metro.Controls.ToggleSwitch toggleSwitch )
				{
					toggleSwitch.IsOn = false;
				}
			}
		}







		/// <summary>
		/// Both arguments are required. DataContext must be set before SetupGui because SetupGui
		/// reads the current motor through ActualDataContext.
		/// </summary>
		public MotorImportPropertiesSelector ( MotorData newMotorData, MotorClientViewModel motorClientViewModel )
		{
			if ( motorClientViewModel == null ) throw new ArgumentNullException ( "motorClientViewModel", "motorClientViewModel is null." );
			if ( newMotorData == null ) throw new ArgumentNullException ( "newMotorData", "newMotorData is null." );

			Utils.PostSharpCommandBinder.BindCommands ( this );
			this.InitializeComponent ();
			this.NewMotorData = newMotorData;
			this.DataContext = motorClientViewModel;


			this.SetupGui ();
		}
	}
}
