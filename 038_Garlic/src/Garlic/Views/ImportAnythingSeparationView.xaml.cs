namespace Garlic.Views
{
    /// <summary>
    /// Imports a separation configuration, one of its devices or the pictures.
    /// </summary>
    public partial class ImportAnythingSeparationView : BasicImportAnythingView
    {
        public ImportAnythingSeparationView()
        {
            InitializeComponent();
        }
    }
}
