// Stands in for SimpleMvvmToolkit's ViewModelBase<TViewModel> (not served): the base a view model
// names; the view models raise their own PropertyChanged and talk to the MessageBus directly.
namespace SimpleMvvmToolkit
{
    public abstract class ViewModelBase<TViewModel>
    {
    }
}
