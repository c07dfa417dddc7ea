/*
 * Checks that PostSharpCommandBinder fills a view model's command properties from its methods by
 * name. Can-execute methods must be consulted, their change notices must reach CanExecuteChanged,
 * and a command without a matching method must stay null.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PostSharp.Patterns.Xaml;
using Utils;
using Xunit;

public class CommandBinderTests
{
    class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public int Saved, Loaded, Removed;
        public object LastParameter;
        bool canRemove;
        /// <summary>
        /// The setter raises PropertyChanged, which the test expects to surface as exactly one
        /// CanExecuteChanged on RemoveCommand.
        /// </summary>
        public bool CanRemove { get => canRemove; set { canRemove = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRemove))); } }

        [PostSharpCommand] public ICommand SaveCommand { get; private set; }
        /// <summary>
        /// This property is get-only, yet it is bound to LoadAsync all the same.
        /// </summary>
        [PostSharpCommand] public ICommand LoadCommand { get; }
        [Command(CanExecuteMethod = nameof(CanRemoveItem))] public ICommand RemoveCommand { get; private set; }
        /// <summary>
        /// No method matches this name, so nothing is bound and the property stays null.
        /// </summary>
        [PostSharpCommand] public ICommand MissingCommand { get; private set; }

        public ViewModel() { PostSharpCommandBinder.BindCommands(this); }
        public void Save() { Saved++; }
        public Task LoadAsync() { Loaded++; return Task.CompletedTask; }
        public void Remove(object item) { Removed++; LastParameter = item; }
        /// <summary>
        /// The item is removable only when the flag is set and the item is not null.
        /// </summary>
        public bool CanRemoveItem(object item) => CanRemove && item != null;
    }

    [Fact]
    public void Commands_call_their_methods_and_ask_their_can_execute()
    {
        var vm = new ViewModel();
        int changes = 0;
        vm.RemoveCommand.CanExecuteChanged += (s, e) => changes++;

        vm.SaveCommand.Execute(null);
        vm.LoadCommand.Execute(null);
        // SaveCommand has no can-execute method and reports itself executable.
        Assert.True(vm.SaveCommand.CanExecute(null));
        Assert.Equal(1, vm.Saved);
        Assert.Equal(1, vm.Loaded);

        Assert.False(vm.RemoveCommand.CanExecute("a"));
        vm.CanRemove = true;
        Assert.Equal(1, changes);
        Assert.True(vm.RemoveCommand.CanExecute("a"));
        // A null item gives false even with CanRemove set.
        Assert.False(vm.RemoveCommand.CanExecute(null));
        vm.RemoveCommand.Execute("a");
        Assert.Equal("a", vm.LastParameter);

        Assert.Null(vm.MissingCommand);
    }
}
