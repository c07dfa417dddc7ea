using System.Windows;

namespace VisualPropertyEditor
{
    /// <summary>
    /// A window that edits a copy of an object's properties; GetWrittenConfiguredClass hands the
    /// edited copy back, and the object it was made from stays as it was.
    /// </summary>
    public partial class PropertyEditor : Window
    {
        public PropertyEditor(object configuredClass)
        {
            InitializeComponent();
            EditedCopy = new EditedCopy(configuredClass);
            DataContext = EditedCopy;
            Title = "Edit " + configuredClass.GetType().Name;
        }

        private EditedCopy EditedCopy { get; }

        /// <summary>
        /// Throws a FormatException naming the property whose text does not parse.
        /// </summary>
        public object GetWrittenConfiguredClass()
        {
            return EditedCopy.WriteProperties();
        }
    }
}
