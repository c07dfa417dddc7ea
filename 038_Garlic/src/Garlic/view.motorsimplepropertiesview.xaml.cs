/*
 * Binds the edit controls of a motor properties panel to a MotorClientViewModel, and lets the user
 * apply, import or export those properties. Apply walks the delayedControlsGrid children and
 * pushes each control's bound value into its source, then closes any enclosing popup. The two
 * import commands each pick a file with an OpenFileDialog, read it, and open a non-modal
 * SimpleMetroWindow in which the user chooses what to take over into ActualDataContext. Export
 * serializes the motor's representational state to indented JSON and saves it under the motor's
 * title.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using Mint;
using Mint.Services;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for MotorSimplePropertiesView.xaml
    /// </summary>
    public partial class MotorSimplePropertiesView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Yields null when DataContext is unset or of another type.
        /// </summary>
        public MotorClientViewModel ActualDataContext { get => DataContext as MotorClientViewModel; }

        public MotorSimplePropertiesView()
        {
            // Runs before InitializeComponent, so the [PostSharpCommand] properties already hold
            // commands when the XAML loads.
            PostSharpCommandBinder.BindCommands(this);
            InitializeComponent();
        }

        #region Apply Settings Command

        [PostSharpCommand]
        public ICommand ApplyMotorPropertiesChangesCommand { get; private set; }

        /// <summary>
        /// Each supported control type is mapped to the one dependency property whose binding holds
        /// its value. Children of any other type leave be null and are skipped.
        /// </summary>
        public void ApplyMotorPropertiesChanges()
        {
            foreach (var c in this.delayedControlsGrid.Children)
            {
                BindingExpression be = null;

                if (c is TextBox)
                {
                    be = (c as TextBox).GetBindingExpression(TextBox.TextProperty);
                }

                if (c is NumericTextBox)
                {
                    be = (c as NumericTextBox).GetBindingExpression(TextBox.TextProperty);
                }
                if (c is ToggleSwitch)
                {
                    be = (c as ToggleSwitch).GetBindingExpression(ToggleSwitch.IsOnProperty);
                }
                if (c is ComboBox)
                {
                    be = (c as ComboBox).GetBindingExpression(ComboBox.SelectedValueProperty);
                }
                // A Grid child counts as a wrapper whose first child is the NumericTextBox holding
                // the bound value.
                if (c is Grid)
                {
                    be = ((c as Grid).Children[0] as NumericTextBox).GetBindingExpression(TextBox.TextProperty);
                }

                // Copies the value the control currently shows into the bound source property.
                be?.UpdateSource();
            }

            // The view may be hosted inside a Popup; if an ancestor Popup is found, applying also
            // closes it.
            var popup = TreeHelper.FindLogicalAnchestor<Popup>(this);

            if (popup != null)
                popup.IsOpen = false;
        }


        #endregion

       // method to  import/export motor properties

        #region ImportMotorPropertiesFromFileAsync

        [PostSharpCommand]
        public ICommand ImportMotorPropertiesFromFileCommand { get; private set; }

        public async void ImportMotorPropertiesFromFileAsync()
        {
            var ofd = new OpenFileDialog()
            {
                Filter = $@"MotorProperties|*.motorPorperties;",
                Multiselect = false,
                CheckPathExists = true
            };

            // ShowDialog returns bool?, so comparing with true treats both a cancelled dialog and
            // a null result as abort.
            if (ofd.ShowDialog() != true) return;

            if (ofd.FileName == null) return;


            var fileName = ofd.FileName;

            if (!File.Exists(fileName))
            {
                return;
            }

            var contents = File.ReadAllText(fileName);

            // A null result ends the import here without any further message from this method.
            MotorData res = await GlobalStuff.DeserializeObjectShowUserErrorAsync<MotorData>(contents);

            if (res == null) return;
            // A parsed object without a Title is not treated as motor data.
            if (res.Title == null) return;

            // The selector gets both the parsed file and the live view model, and Show keeps it
            // non-modal, so this method returns before the user has chosen.
            var dlg = new SimpleMetroWindow(new MotorImportPropertiesSelector(res, ActualDataContext));
            dlg.Title = "Select properties to import";
            dlg.Show();
            dlg.Activate();



        }
        #endregion
        #region ImportMotorPropertiesFromZippedConfiguration
        [PostSharpCommand]
        public ICommand ImportMotorPropertiesFromZippedConfigurationCommand { get; private set; }
        public void ImportMotorPropertiesFromZippedConfiguration()
        {
            var ofd = new OpenFileDialog()
            {
                Filter = $@"zipped Topas4 server conf|*_Configuration.zip;",
                Multiselect = false,
                CheckPathExists = true
            };

            if (ofd.ShowDialog() != true) return;

            if (ofd.FileName == null) return;


            // The callback does nothing, so this view takes no action when the import view model
            // invokes it.
            ImportAnythingFromZipFileViewModel ivm = new ImportAnythingFromZipFileViewModel( ofd.FileName, x => { } );

            try
            {
                // If Setup throws, the exception is logged and no window is opened.
                ivm.Setup();
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                return;
            }

            var dlg = new SimpleMetroWindow(new ImportAnythingMotorsView( ActualDataContext ) { DataContext = ivm, Width = 1000 });
            dlg.Title = "Import anything from zip";



            dlg.Show();
            dlg.Activate();

        }
        #endregion
        // methods to export 

        #region ExportMotorPropertiesToFileAsync

        [PostSharpCommand]
        public ICommand ExportMotorPropertiesToFileCommand { get; private set; }

        public async void ExportMotorPropertiesToFileAsync()
        {

            // Uses only the motor's representational state, not the whole view model, so the file
            // can be read back as MotorData by the import path.
            var json = JsonConvert.SerializeObject(this.ActualDataContext.Motor.GetRepresentationalState(), Newtonsoft.Json.Formatting.Indented);

            // The suggested file name is the motor title plus the same extension the import dialog
            // filters on.
            await GlobalStuff.SaveSomethingToFileAsync("MotorProperties|*.motorPorperties", this.ActualDataContext.Motor.Title + ".motorPorperties", json);
            return;

            
        }
        #endregion

    }
}
