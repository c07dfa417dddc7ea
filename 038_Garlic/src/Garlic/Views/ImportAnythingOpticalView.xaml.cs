namespace Garlic.Views
{
    /// <summary>
    /// Imports an optical configuration, one of its devices or one interaction.
    /// </summary>
    public partial class ImportAnythingOpticalView : BasicImportAnythingView
    {
        public ImportAnythingOpticalView()
        {
            InitializeComponent();
        }
    }
}
