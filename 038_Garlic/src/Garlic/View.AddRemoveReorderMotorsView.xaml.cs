/*
 * Builds a WPF form for editing whichever motor configuration the view model reports as selected,
 * and refreshes the motor and motor-board grids when the hardware configuration changes. The
 * control listens to the view model's PropertyChanged, re-subscribing whenever its DataContext
 * changes. On "SelectedMotor" it rebuilds SelectedMotorControl by reflecting over the
 * configuration's public writable properties and binding each one two-way to an input control
 * chosen by its type. For Eth_V0 motors it also adds a preset selector and an Apply button, which
 * copy a preset's register values into the configuration and convert acceleration and maximal
 * velocity on the way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using Garlic.MvvmHelpers;
using Mint;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.EthMotorBoardV0;
using WpfAutoGrid;

namespace Garlic {
    /// <summary>
    /// Interaction logic for AddRemoveReorderMotorsView.xaml
    /// </summary>
    public partial class AddRemoveReorderMotorsView : UserControl, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name, so the SelectedMotorControl setter raises
        /// the event for "SelectedMotorControl" without passing it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] String propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns null when DataContext is null and throws on the cast when DataContext holds some
        /// other type.
        /// </summary>
        public AddRemoveReorderMotorsViewModel ActualDataContext {
            get { return (AddRemoveReorderMotorsViewModel)this.DataContext; }
        }

        /// <summary>
        /// Starts as an empty Grid so bindings to SelectedMotorControl have a value before any
        /// motor is selected.
        /// </summary>
        Grid _SelectedMotorControl = new Grid();

        public Grid SelectedMotorControl {
            get => _SelectedMotorControl;
            // Setting the same instance again raises no notification.
            set { if (object.Equals(_SelectedMotorControl, value)) { return; } _SelectedMotorControl = value; OnPropertyChanged(); }
        }


        public AddRemoveReorderMotorsView() {
            InitializeComponent();
        }

        /// <summary>
        /// Unsubscribing the old view model stops a replaced view model from still rebuilding this
        /// form, and DataContext values of any other type are ignored.
        /// </summary>
        private void ThisUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            var oldViewModel = e.OldValue as AddRemoveReorderMotorsViewModel;
            if (oldViewModel != null) {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged; ;
            }
            var newViewModel = e.NewValue as AddRemoveReorderMotorsViewModel;
            if (newViewModel != null) {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Any exception from the refresh is swallowed, including the null reference that
            // occurs when a grid's ItemsSource is not a ListCollectionView.
            if (e.PropertyName == "HardwareConf") {
                try {
                    (this.MotorsDataGrid.ItemsSource as ListCollectionView).Refresh();
                    (this.MotorBoardsDataGrid.ItemsSource as ListCollectionView).Refresh();
                } catch { }
            }

            if (e.PropertyName == "SelectedMotor") {
                // The whole form is rebuilt on every selection change rather than rebound.
                SelectedMotorControl = CreateControlForMotorConfiguration(this.ActualDataContext.SelectedMotor);
            }


        }

        Grid CreateControlForMotorConfiguration(MotorConfiguration conf) {
            ComboBox motorTypeSelector;

            // Properties named here are never shown, and those in enumList are shown as drop-downs
            // of enum names instead of by type code.
            List<string> blackList = new List<string> { "Socket", "HardwareType", "ForbiddenRanges", "NamedPositions" };
            List<string> enumList = new List<string> { "CustomHomingLogic", "PiezoType" };


            // A null selection yields an empty grid, which clears the previously shown form.
            if (conf == null) {
                return new AutoGrid();
            }


            // Uses the runtime type, so subclass properties are included, and sorts by name, so
            // rows appear alphabetically rather than in declaration order.
            List<PropertyInfo> propInfoList = conf.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).OrderBy(x => x.Name).ToList();
            // Names declared on the base type; any property missing from this list belongs to the
            // subclass and gets a bold label.
            List<string> namesOfTopLevelProperties = typeof(MotorConfiguration).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(d => d.Name).ToList();


            // Children are added in label/input pairs so that, with two columns, each label sits
            // beside its input.
            AutoGrid grid = new AutoGrid {
                RowHeight = new GridLength(1, GridUnitType.Star),
                RowCount = 50,
                Columns = "Auto,Auto",
                Margin = new Thickness(10)
            };


            // The preset selector and Apply button are added before any property row, so they
            // occupy the first pair of cells.
            if (conf.HardwareType == MotorsHardwareType.Eth_V0) {
                motorTypeSelector = new ComboBox();
                motorTypeSelector.ItemsSource = new EthTopasBoardMotorParamsHelper().MotorParametersList;
                motorTypeSelector.DisplayMemberPath = "ManufAndModel";

                Button applyParamsButton = new Button();
                applyParamsButton.Content = "Apply";

                // The lambda captures this selector and this configuration, so Apply writes into
                // the motor the form was built for.
                applyParamsButton.Click += (sender, e) => ApplyEthMotorBoardParameters(motorTypeSelector, conf);

                grid.Children.Add(motorTypeSelector);
                grid.Children.Add(applyParamsButton);

            }



            foreach (var prop in propInfoList) {
                // Skip properties that can't be set
                if (!prop.CanWrite) continue;

                // blacklist
                if (blackList.Contains(prop.Name)) continue;

                var label = GetLabel(prop.Name, !namesOfTopLevelProperties.Contains(prop.Name));

                Control input = null;

                // With LostFocus, an edit reaches the configuration only when the input loses
                // focus, not on every keystroke.
                Binding b = new Binding {
                    Source = conf,
                    Path = new PropertyPath(prop.Name),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                };



                // Enums not listed here fall through to GetControl with their underlying type
                // code, for example Int32, and so get a numeric box.
                if (enumList.Contains(prop.Name)) {
                    input = GetEnumComboBox(prop.PropertyType, b);
                } else {
                    var typeCode = Type.GetTypeCode(prop.PropertyType);
                    input = GetControl(b, typeCode);
                }

                // When no control is found for the type, the label is dropped too, so the form has
                // no orphan labels.
                if (input != null) {
                    input.MinWidth = 200;
                    grid.Children.Add(label);
                    grid.Children.Add(input);

                }
            }

            return grid;
        }

        Control GetEnumComboBox(Type target, Binding b) {
            var names = Enum.GetNames(target).ToList();
            // GetNames and GetValues return the same order, which lets index i pair each name with
            // its value below.
            var values = Enum.GetValues(target).Cast<int>().Select(d => Enum.ToObject(target, d)).ToList();
            ComboBox cb = new ComboBox();
            cb.SetBinding(ComboBox.SelectedValueProperty, b);
            cb.DisplayMemberPath = "Name";
            // Items expose Value, so the binding exchanges the enum value itself while the
            // drop-down shows Name.
            cb.SelectedValuePath = "Value";
            for (int i = 0; i < names.Count; i++) {
                cb.Items.Add(new NamedValue<object, string>(values[i], names[i]));
            }
            return cb;
        }

        private void ApplyEthMotorBoardParameters(ComboBox selector, MotorConfiguration motor) {
            var selectedReference = selector.SelectedItem;
            // Nothing changes unless a MotorParametersEntry is selected.
            if (!(selectedReference is MotorParametersEntry)) { return; }
            // Fields are copied straight across except ACC, which is converted below, MAX_SPEED,
            // which is multiplied by 64, and KVAL_RUN, which becomes Current.
            MotorRegisterValues val = ((selectedReference as MotorParametersEntry).OptimalRegisterValues);


            (motor as EthV0MotorConfiguration).Acceleration = ConvertAccToPhysicalUnitsAsSavedInConfigFile((int)val.ACC);
            (motor as EthV0MotorConfiguration).MaximalVelocity = (int)val.MAX_SPEED * 64;
            (motor as EthV0MotorConfiguration).Current = (int)val.KVAL_RUN;
            (motor as EthV0MotorConfiguration).St_Slp = val.ST_SLP;
            (motor as EthV0MotorConfiguration).Fn_Slp_Acc = val.FN_SLP_ACC;
            (motor as EthV0MotorConfiguration).Int_Speed = val.INT_SPEED;
            (motor as EthV0MotorConfiguration).MinimalVelocity = (int)(val.MIN_SPEED);
            (motor as EthV0MotorConfiguration).Ocd_Th = val.OCD_TH;
            (motor as EthV0MotorConfiguration).STALL_TH = val.STALL_TH;
            (motor as EthV0MotorConfiguration).FS_SPD = val.FS_SPD;


        }

        /// <summary>
        /// Divides by 6.25e-14 and by 2^40, whose product is about 0.0687, so 100 becomes about
        /// 1455.19 and the int cast truncates it to 1455.
        /// </summary>
        private int ConvertAccToPhysicalUnitsAsSavedInConfigFile(int stepsPerTickSquared) {
            double timeTicksInSeconds = 6.25e-14;
            return (int)(stepsPerTickSquared / timeTicksInSeconds / Math.Pow(2, 40));



        }


        private Label GetLabel(string propertyName, bool bold) {
            Label lbl = new Label();
            string label = this.SplitCamelCase(propertyName);
            // WPF labels read a single underscore as an access-key marker, so doubling it makes
            // "Fn_Slp_Acc" display literally.
            lbl.Content = label.Replace("_", "__");
            lbl.Margin = new Thickness(0, 0, 10, 0);
            if (bold) {
                lbl.FontWeight = FontWeights.SemiBold;
            }

            return lbl;
        }

        private String SplitCamelCase(string input) {
            // A space goes only before an uppercase letter that follows a lowercase one:
            // "MaximalVelocity" becomes "Maximal Velocity" while "STALL_TH" is unchanged.
            return System.Text.RegularExpressions.Regex.Replace(input, "(?<=[a-z])([A-Z])", " $1", System.Text.RegularExpressions.RegexOptions.Compiled).Trim();
        }

        private Control GetNumberControl(Binding b, bool isInterger) {
            // Integer and floating-point properties both get this same numeric text box bound to
            // Text.
            var target = new Utils.NumericTextBox();
            target.SetBinding(TextBox.TextProperty, b);
            return target;
        }

        /// <summary>
        /// Char, DateTime, Object and any other unlisted type codes return null, so those
        /// properties are left off the form.
        /// </summary>
        private Control GetControl(Binding b, TypeCode type) {
            switch (type) {
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return GetNumberControl(b, true);
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return GetNumberControl(b, false);
                case TypeCode.String:
                    TextBox target = new TextBox();
                    target.SetBinding(TextBox.TextProperty, b);
                    return target;
                case TypeCode.Boolean:
                    CheckBox checkTarget = new CheckBox();
                    checkTarget.SetBinding(CheckBox.IsCheckedProperty, b);
                    checkTarget.VerticalAlignment = VerticalAlignment.Center;
                    return checkTarget;

                default:
                    return null;
            }
        }
    }
}
