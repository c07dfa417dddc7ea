/*
 * Switches between a diff viewer and a restore-from-history panel through IsDiffViewerMode, and
 * starts a restore of the selected configuration commit. Its commands are PostSharp-attributed
 * properties bound in the constructor, which then loads the history from the view model it was
 * given.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Xaml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Garlic
{
   /// <summary>
   /// Interaction logic for ConfigurationRestoreView.xaml
   /// </summary>
   public partial class ConfigurationRestoreView : UserControl, System.ComponentModel.INotifyPropertyChanged
   {
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
      {
         this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
      }

      /// <summary>
      /// Adds the device serial number and model to telemetry events; null-conditional access sends
      /// null values when no view model or provider is present. Add throws if either key already
      /// exists.
      /// </summary>
      [ModifyTelemetry]
      private void ModifyTelemetryData(EventTelemetry data)
      {
         data.Properties.Add("SN", this.ActualDataContext?.ServicesProvider?.SerialNumber);
         data.Properties.Add("Model", this.ActualDataContext?.ServicesProvider?.DeviceModel);
      }

      /// <summary>
      /// Unlike a direct cast, "as" gives null for a DataContext of another type.
      /// </summary>
      public SingleTopasMiscToolsViewModel ActualDataContext => this.DataContext as SingleTopasMiscToolsViewModel;


      /// <summary>
      /// Starts true, so the diff viewer shows first.
      /// </summary>
      private bool isDiffViewerMode = true;

      public bool IsDiffViewerMode
      {
         get => isDiffViewerMode;
         set
         {
            // Raising PropertyChanged only on a real change keeps bindings from refreshing
            // needlessly.
            if (this.isDiffViewerMode == value)
               return;

            this.isDiffViewerMode = value;
            this.OnPropertyChanged();
         }
      }

      [Utils.PostSharpCommand]
      public ICommand ShowRestoreConfigurationHistoryDialogCommand { get; private set; } = null;
      public void ShowRestoreConfigurationHistoryDialog()
      {
         this.IsDiffViewerMode = false;
      }

      [Utils.PostSharpCommand]
      public ICommand CancelRestoreCommand { get; private set; } = null;
      public void CancelRestore()
      {
         this.IsDiffViewerMode = true;
      }

      [Utils.PostSharpCommand]
      public ICommand RestoreConfigurationCommand { get; private set; } = null;
      public void RestoreConfiguration()
      {
         // The view returns to diff mode before the restore starts. The task is discarded, so this
         // method returns at once and does not observe the task's outcome.
         this.IsDiffViewerMode = true;

         _ = this.ActualDataContext.RestoreToCommitFromConfigurationHistoryAsync();
      }

      public ConfigurationRestoreView(SingleTopasMiscToolsViewModel viewModel)
      {
         // Commands are bound before the XAML loads and before the DataContext and history
         // request.
         Utils.PostSharpCommandBinder.BindCommands(this);
         this.InitializeComponent();
         this.DataContext = viewModel;
         viewModel.GetServerConfSourceControlHistory();
      }
   }
}
