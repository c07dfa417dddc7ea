/*
 * Runs a debug console for one Ethernet motor board. SendAsync logs the trimmed CommandText, sends
 * it through the board's client on a pool thread, and logs the formatted reply or failure. The
 * constructor binds the [PostSharpCommand] property through PostSharpCommandBinder. Dispose
 * cancels the closing token, which SendAsync checks before and after the send.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EvmeVia.Hardware;
using Mint.Abstractions.Services;
using Mint.Hardware.EthMotorBoardV0;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Sends text commands to one Ethernet motor board, one attempt each, and lists each command
    /// with the board's reply: "&gt; command", then "&lt; error value" or "! failure".
    /// </summary>
    public class EthMotorBoardDebugViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly CancellationTokenSource closing = new CancellationTokenSource();

        public EthMotorBoardDebugViewModel(EthMotorBoardPeerDescription board)
        {
            PostSharpCommandBinder.BindCommands(this);
            Board = board;
            BoardClient = new EthTopasBoard(board.Address).Client;
        }

        public EthMotorBoardPeerDescription Board { get; }

        private IDeviceClient<EthTopasBoardError> BoardClient { get; }

        public string CommandText { get; set; } = "";

        public bool IsSending { get; private set; }

        public bool CanSend => !IsSending;

        public ObservableCollection<string> Log { get; } = new ObservableCollection<string>();

        [PostSharpCommand]
        public ICommand SendCommand { get; private set; }

        public async Task SendAsync()
        {
            string message = CommandText?.Trim();
            if (string.IsNullOrEmpty(message))
                return;
            IsSending = true;
            Log.Add("> " + message);
            string reply;
            try
            {
                // The token only stops a send that has not started; a send already running
                // finishes, which is why closing is checked again below.
                var result = await Task.Run(() => BoardClient.SendAndReceive(message), closing.Token);
                // With error E and value "12" the line is "< E 12"; an empty value leaves just "<
                // E".
                reply = "< " + result.Error + (result.Value.Length > 0 ? " " + result.Value : "");
            }
            catch (Exception e) when (e is TimeoutException || e is FormatException)
            {
                // Only timeouts and format errors become log lines; other exceptions leave
                // SendAsync.
                reply = "! " + e.Message;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (closing.IsCancellationRequested)
                return;
            Log.Add(reply);
            // Reached only after a reply was logged.
            IsSending = false;
        }

        /// <summary>
        /// A reply that comes after the window closed is dropped.
        /// </summary>
        public void Dispose()
        {
            closing.Cancel();
        }
    }
}
