using Garlic.Import;
using System.Windows;

namespace Garlic.Views
{
    /// <summary>
    /// A window that imports one item of a zipped device configuration; the derived views show
    /// the items of one kind.
    /// </summary>
    public class BasicImportAnythingView : Window
    {
        public BasicImportAnythingView()
        {
            ViewModel = new ImportAnythingViewModel();
            DataContext = ViewModel;
            Width = 900;
            Height = 600;
            ViewModel.CloseRequested += (sender, e) => Close();
            Closed += (sender, e) => ViewModel.WindowClosed();
        }

        public ImportAnythingViewModel ViewModel { get; }
    }
}
