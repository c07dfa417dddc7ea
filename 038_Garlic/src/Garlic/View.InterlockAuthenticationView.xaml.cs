/*
 * Lets the user authenticate through the interlock and shows the progress. The command asks the
 * DataContext's ServicesProvider to start authentication and sets AuthenticationInProgress. While
 * that flag is set, a background loop polls the authentication status every 100 ms and publishes
 * progress and access through PropertyChanged. Once access is granted, the loop clears the flag
 * and starts connecting. A shared CancellationTokenSource ties the loop to the view's lifetime: it
 * is cancelled on Unloaded and replaced on Loaded.
 */
using Mint.Services;
using PostSharp.Patterns.Xaml;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    public partial class InterlockAuthenticationView : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private bool authenticationInProgress;
        private bool hasAuthetication;
        private CancellationTokenSource cts;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public bool AuthenticationInProgress
        {
            get => authenticationInProgress; private set
            {
                // PropertyChanged is raised only when the value really changes, so repeated
                // identical poll results do not notify bindings again.
                if (authenticationInProgress == value)
                    return;
                authenticationInProgress = value;
                this.OnPropertyChanged();
            }
        }

        public bool HasAuthetication
        {
            get => hasAuthetication; private set
            {
                if (hasAuthetication == value)
                    return;
                hasAuthetication = value;
                this.OnPropertyChanged();
            }
        }

        [PostSharpCommand(ExecuteMethod = nameof(InterlockAuthenticationView_StartAuthentication))]
        public ICommand StartAuthenticationCommand { get; private set; }

        public InterlockAuthenticationView()
        {
            cts = new CancellationTokenSource();
            this.InitializeComponent();
            PostSharpCommandBinder.BindCommands(this);
            PollServerAsync(cts.Token);
            // The running loop holds the view, so the finalizer never runs while it polls: polling
            // stops when the view is unloaded and starts again when it is loaded again.
            this.Unloaded += (sender, e) => cts.Cancel();
            this.Loaded += (sender, e) =>
            {
                // Loaded also fires on the first load, while the source from the constructor is
                // still live, so this check stops a second loop from starting then.
                if (cts.IsCancellationRequested)
                {
                    // A cancelled source cannot be reset, so the new loop needs a fresh one.
                    cts = new CancellationTokenSource();
                    PollServerAsync(cts.Token);
                }
            };
        }

        ~InterlockAuthenticationView()
        {
            cts.Cancel();
        }

        public ServicesProvider ServicesProvider
        {
            get => this.DataContext as ServicesProvider;
        }

        public void InterlockAuthenticationView_StartAuthentication()
        {
            try
            {
                this.ServicesProvider.AuthenticationService.StartAuthenticationByInterlock();
                // The flag is set only after the start call returns. If that call throws, the flag
                // stays false and the loop keeps idling.
                this.AuthenticationInProgress = true;
            }
            catch (Exception e)
            {

            }
        }

        private void PollServerAsync(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(async () =>
            {
                int pollPeriod = 100;
                // Counts consecutive polls that report no authentication in progress; any
                // in-progress poll resets it to 0.
                int noAuthenticationFor = 0;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Cancelling during the delay ends the task with a cancellation exception
                    // rather than through the while condition.
                    await Task.Delay(pollPeriod, cancellationToken);

                    if (AuthenticationInProgress)
                    {

                        try
                        {
                            // The loop runs on a pool thread; the DataContext is read on the view's own.
                            var servicesProvider = this.Dispatcher.Invoke(() => this.ServicesProvider);
                            AutheticationStatus status = servicesProvider.AuthenticationService.GetAuthenticationStatus();
                            if (status.IsAuthenticationInProgress)
                                noAuthenticationFor = 0;
                            else
                                noAuthenticationFor++;
                            // These setters run on the pool thread, so PropertyChanged is raised
                            // there too.
                            this.AuthenticationProgress = status.AuthenticationProgressPercent;
                            this.HasAuthetication = status.CallerHasAccess;

                            // The loop gives up after six idle polls in a row: counts 1 to 5 pass,
                            // and the sixth makes 6 > 5, which takes at least 600 ms at the 100 ms
                            // period.
                            if (noAuthenticationFor > 5)
                            {
                                AuthenticationInProgress = false;
                            }
                            if (HasAuthetication)
                            {
                                AuthenticationInProgress = false;
                                // The connect task is discarded rather than awaited, so the loop
                                // carries on; with the flag cleared, it only idles.
                                _ = servicesProvider.ConnectAsync();
                            }
                        }
                        catch (Exception e)
                        {
                        }

                    }

                }
            });
        }

        private double authenticationProgress;

        /// <summary>
        /// Holds the percentage from the last status poll and keeps that value once polling for
        /// this attempt stops.
        /// </summary>
        public double AuthenticationProgress
        {
            get => authenticationProgress;
            private set
            {
                if (authenticationProgress == value)
                    return;
                authenticationProgress = value;
                this.OnPropertyChanged();
            }
        }
    }
}
