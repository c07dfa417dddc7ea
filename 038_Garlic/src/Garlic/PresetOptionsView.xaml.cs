/*
 * A WPF user control for one preset: it shows a PresetData as its DataContext and lets the user
 * rename or delete it through the owning DefaultInfoViewModel. The constructor sets the starting
 * name through the private _NewName wrapper, so nothing is sent to the parent. Later edits through
 * NewName first push the name to the parent by the preset's GUID, then store it locally.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for PresetOptionsView.xaml
    /// </summary>
    public partial class PresetOptionsView : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The 'new' modifier hides FrameworkElement.Parent, so code that holds a base-typed
        /// reference still sees the visual parent.
        /// </summary>
        public new DefaultInfoViewModel Parent { get; }

        public string NewName
        {
            get
            {
                return _NewName;
            }
            set
            {
                if (string.Equals(NewName, value, StringComparison.Ordinal)) return;
                // The parent is updated before the local field, so if SetPresetName throws, the
                // displayed name keeps its old value.
                Parent.SetPresetName(ActualDataContext.GUID, value);
                this._NewName = value;
                OnPropertyChanged();
            }
        }

        string _NewName
        {
            get { return _NewName1; }
            set
            {
                if (string.Equals(_NewName1, value, StringComparison.Ordinal)) return;
                this._NewName1 = value;
                // NewName is announced here too, because the constructor's assignment bypasses the
                // NewName setter.
                OnPropertyChanged(nameof(NewName));
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// A direct cast, so any DataContext that is not a PresetData throws InvalidCastException.
        /// </summary>
        public Mint.Services.PresetData ActualDataContext => (Mint.Services.PresetData)this.DataContext;
        private string _NewName1;

        public PresetOptionsView(DefaultInfoViewModel parent, Mint.Services.PresetData context)
        {
            InitializeComponent();
            Parent = parent;
            DataContext = context;
            // Assigning the wrapper instead of NewName keeps the initial name from being written
            // back to the parent.
            _NewName = context.Name;
        }

        private void DeleteButtonClick(object sender, RoutedEventArgs e)
        {
            var targetView = (Mint.Services.PresetData)DataContext;
            Parent.DeletePreset(targetView.GUID);
        }
    }
}
