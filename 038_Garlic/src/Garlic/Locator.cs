/*
 * Builds and holds the application's view models on top of LeanLocator, passing each the shared
 * motors, output, laser, services, dialog and preference objects that the base class exposes. Both
 * constructors first bind the PostSharp-marked commands and then call Create, which builds the
 * view models in dependency order and adds them to the inherited ToDispose list. A lazily built
 * static instance serves design time only, and its constructor refuses to run inside the real App.
 * Each view-model property raises change notification only when its value actually changes. The
 * bound command's handler passes the request on to the creator view model.
 */
using PostSharp.Patterns.Xaml;
using SimpleMvvmToolkit;
using System;
using System.Threading;
using System.Windows.Input;

namespace Garlic
{

    [DependencyObjectAspect]
    public class Locator : LeanLocator, IDisposable
    {
        /// <summary>
        /// Lazy defers building the design-time instance until Default is first read, and its
        /// default mode makes that construction thread-safe. The string argument only selects the
        /// private constructor and is not used.
        /// </summary>
        private static readonly Lazy<Locator> lazy = new Lazy<Locator>(() => new Locator("lazylazy"));
        public static Locator Default { get { return lazy.Value; } }
        private IEditorViewModel _EditorViewModel;
        public IEditorViewModel EditorViewModel
        {
            get => _EditorViewModel;
            private set
            {
                // Returning early on an equal value skips both the assignment and
                // OnPropertyChanged, so bindings are not refreshed when nothing changed; the other
                // property setters follow the same pattern.
                if (Equals(_EditorViewModel, value)) return;
                _EditorViewModel = value;
                OnPropertyChanged(nameof(EditorViewModel));
            }
        }

        private ICreatorViewModel _CreatorViewModel;
        public ICreatorViewModel CreatorViewModel
        {
            get => _CreatorViewModel;
            private set
            {
                if (Equals(_CreatorViewModel, value)) return;
                _CreatorViewModel = value;
                OnPropertyChanged(nameof(CreatorViewModel));
            }
        }

        private SingleTopasMiscToolsViewModel _MiscToolsViewModel;
        public SingleTopasMiscToolsViewModel MiscToolsViewModel
        {
            get => _MiscToolsViewModel;
            private set
            {
                if (Equals(_MiscToolsViewModel, value)) return;
                _MiscToolsViewModel = value;
                OnPropertyChanged(nameof(MiscToolsViewModel));
            }
        }

        private TestingWorkbenchViewModel _TestingWorkbenchViewModel;
        public TestingWorkbenchViewModel TestingWorkbenchViewModel
        {
            get => _TestingWorkbenchViewModel;
            private set
            {
                if (Equals(_TestingWorkbenchViewModel, value)) return;
                _TestingWorkbenchViewModel = value;
                OnPropertyChanged(nameof(TestingWorkbenchViewModel));
            }
        }

        private PowerMetersViewModel _PowerMetersViewModel;
        public PowerMetersViewModel PowerMetersViewModel
        {
            get => _PowerMetersViewModel;
            private set
            {
                if (Equals(_PowerMetersViewModel, value)) return;
                _PowerMetersViewModel = value;
                OnPropertyChanged(nameof(PowerMetersViewModel));
            }
        }
        
        private AddRemoveReorderMotorsViewModel _AdvancedMotorsManipulationViewModel;
        public AddRemoveReorderMotorsViewModel AdvancedMotorsManipulationViewModel
        {
            get => _AdvancedMotorsManipulationViewModel;
            private set
            {
                if (Equals(_AdvancedMotorsManipulationViewModel, value)) return;
                _AdvancedMotorsManipulationViewModel = value;
                OnPropertyChanged(nameof(AdvancedMotorsManipulationViewModel));
            }
        }
                

        /// <summary>
        /// Only forwards to the base while disposedValue is false, and passes the disposing flag
        /// through unchanged.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                base.Dispose(disposing);
            }
        }
        
        void Create()
        {
            // EditorViewModel has to be built before CreatorViewModel, because the creator takes
            // it as a constructor argument.
            EditorViewModel = new EditorViewModel(AllMotorsViewModel, OutputControlViewModel, LaserControlViewModel, ServicesProvider,ShowDialogProvider);
            CreatorViewModel = new CreatorViewModel(AllMotorsViewModel, ServicesProvider, EditorViewModel, OutputControlViewModel, ShowDialogProvider);
            MiscToolsViewModel = new SingleTopasMiscToolsViewModel(ServicesProvider, ShowDialogProvider, OutputControlViewModel);
            TestingWorkbenchViewModel = new TestingWorkbenchViewModel(ServicesProvider, AllMotorsViewModel);
            AdvancedMotorsManipulationViewModel = new AddRemoveReorderMotorsViewModel(ServicesProvider,ShowDialogProvider);
            PowerMetersViewModel = new PowerMetersViewModel(ServicesProvider,UserPreferencesProvider,ShowDialogProvider);
            // PowerMetersViewModel is assigned on the line before, so DefaultInfoViewModel
            // receives the new instance and not null.
            DefaultInfoViewModel.SetPowerMeters(PowerMetersViewModel);

            // Registers all six view models in ToDispose, the list inherited from the base class.
            ToDispose.Add(EditorViewModel);
            ToDispose.Add(CreatorViewModel);
            ToDispose.Add(TestingWorkbenchViewModel);
            ToDispose.Add(AdvancedMotorsManipulationViewModel);
            ToDispose.Add(PowerMetersViewModel);
            ToDispose.Add(MiscToolsViewModel);
            

        }

        /// <summary>
        /// Runtime constructor: it binds the commands before Create builds the view models.
        /// </summary>
        public Locator(IShowDialogExtended showDialogProvider, SynchronizationContext uiContext) : base(showDialogProvider, uiContext) {
            Utils.PostSharpCommandBinder.BindCommands(this);
            Create();
        }

        /// <summary>
        /// Design-time constructor: it passes a null dialog provider and a null UI context to the
        /// base. It throws NotSupportedException when the running Application is App, so it only
        /// succeeds under a designer or another host.
        /// </summary>
        private Locator(string willIgnore) : base((IShowDialogExtended)null, (SynchronizationContext)null) {
            //pose a checking condition on the derived type, if it is incorrect, throw execption
            if (System.Windows.Application.Current is App)
                throw new NotSupportedException("Static Locator is for design time only!");
            Utils.PostSharpCommandBinder.BindCommands(this);
            Create();
        }

        private ICommand _SendSetAndGoToNextCommand;
        /// <summary>
        /// The PostSharpCommand attribute marks this property for BindCommands, which fills it
        /// through the private setter during construction.
        /// </summary>
        [Utils.PostSharpCommand]
        public ICommand SendSetAndGoToNextCommand
        {
            get => _SendSetAndGoToNextCommand;
            private set
            {
                if (Equals(_SendSetAndGoToNextCommand, value)) return;
                _SendSetAndGoToNextCommand = value;
                OnPropertyChanged(nameof(SendSetAndGoToNextCommand));
            }
        }

        /// <summary>
        /// Relies on CreatorViewModel, which Create has always assigned by the time either
        /// constructor returns.
        /// </summary>
        public void SendSetAndGoToNext()
        {
            CreatorViewModel.SetAndGoNextPoint();
        }
    }
}
