/*
 * A WPF user control that works on the OutputControlViewModel in its DataContext through commands
 * and event handlers. After InitializeComponent, the command binder is run on the control for the
 * ICommand properties marked with the PostSharpCommand attribute. Telemetry events get the device
 * serial number and model added. Saving a group selects it and starts editing its row. Checking a
 * toggle button can clear the other selections, depending on a view-model flag.
 */
using ApplicationInsightsWeaver;
using Garlic;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Patterns.Xaml;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Garlic
{
    [PostSharp.Patterns.Xaml.DependencyObject]
    public partial class InteractionSelectionView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public InteractionSelectionView()
        {
            InitializeComponent();
            Utils.PostSharpCommandBinder.BindCommands(this);
        }

        [ModifyTelemetry]
        void ModifyTelemetryData(EventTelemetry data)
        {
            // A missing provider or value gives an empty string, so both keys are still added.
            data.Properties.Add("SN", ActualDataContext?.ServicesProvider?.SerialNumber ?? "");
            data.Properties.Add("Model", ActualDataContext?.ServicesProvider?.DeviceModel ?? "");
        }

        public OutputControlViewModel ActualDataContext
        {
            get
            {
                // A direct cast: a DataContext of another type throws, and a null DataContext
                // returns null.
                return (OutputControlViewModel)this.DataContext;
            }
        }


        [Utils.PostSharpCommand()]
        public ICommand SaveCurrentlySelectedInteractionsAsGrouDontAskNameCommand
        {
            get;
            private set;
        }

        public void SaveCurrentlySelectedInteractionsAsGrouDontAskName()
        {
            var res = this.ActualDataContext.SaveCurrentlySelectedInteractionsAsGroupDontAskForName();
            this.GroupsDataGrid.SelectedItem = res;
            var firstCell = this
                .GroupsDataGrid.SelectedCells
                .FirstOrDefault();

            // BeginEdit is queued on the dispatcher instead of called at once, so the grid applies
            // the new selection before editing starts.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.GroupsDataGrid.BeginEdit();
            }));
        }

        [Utils.PostSharpCommand()]
        public ICommand ShowCalibrationsGapsInformationCommand
        {
            get;
            private set;
        }

        public void ShowCalibrationsGapsInformation()
        {
            // The new window gets the same DataContext, so the gaps view reads this control's view
            // model.
            var ww = new SimpleMetroWindow(new CalibrationsGapsView()
            {
                DataContext = this.DataContext
            })
            {
                Title = "Calibration gaps"
            };

            // Show does not block. Activate brings the window to the front.
            ww.Show();
            ww.Activate();
        }

        void GroupsDataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            ((System.Windows.Controls.DataGrid)sender).CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            var tb = (ToggleButton)sender;
            var iweight = tb.DataContext as BasicInteractionWithPriority;
            UseInteractionOrNotChanged(iweight);
            // If IsChecked is null, no other items are deselected.
            if (tb.IsChecked.HasValue)
            {
                // When only one preferred interaction is allowed, checking B while A is selected
                // leaves only B selected.
                if (tb.IsChecked.Value && !ActualDataContext.AllowUserToSelectMultiplePreferedInteractions)
                {
                    foreach (var item in ActualDataContext.PossibleInteractions)
                    {
                        if (item != iweight) item.IsSelected = false;
                    }
                }
            }
        }

        public void UseInteractionOrNotChanged(BasicInteractionWithPriority interactionInfo)
        {

        }
    }
}
