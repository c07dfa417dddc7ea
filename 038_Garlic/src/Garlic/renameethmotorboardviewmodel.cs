/*
 * Finds Ethernet motor boards on the network, lists them sorted by address and flags duplicate
 * addresses or names. It also lets the user rename a board or open a debug window for it.
 * RefreshBoards runs at construction and again after every rename attempt, rebuilding the shared
 * Boards collection each time. A rename opens a new EthTopasBoard connection to the board's
 * address, sends the name, then waits a second before rescanning.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Utils;
using Mint.Abstractions.Services;
using UdpLocatorV2;
using PostSharp.Patterns.Xaml;
using Mint.Hardware.EthMotorBoardV0;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;

namespace Garlic
{
    [DependencyObjectInstanceAspect]
    public class RenameEthMotorBoardViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private IShowDialog ShowDialog { get; }
        

        public bool IsIPDuplicateFound { get; set; }
        public bool IsNameDuplicateFound { get; set; }

        public ObservableCollection<EthMotorBoardPeerDescription> Boards { get; } = new ObservableCollection<EthMotorBoardPeerDescription>();

        public RenameEthMotorBoardViewModel(IShowDialog showDialog)
        {
            PostSharpCommandBinder.BindCommands(this);
            ShowDialog = showDialog;
            // The first scan runs synchronously inside the constructor, with a timeout of 500
            // passed to the locator.
            RefreshBoards();
        }

        [PostSharpCommand]
        public ICommand RefreshBoardsCommand { get; private set; }
        public void RefreshBoards()
        {
            List<IPAddress> possibleBoards = EthMotorBoardFinder.FindPossibleBoardIPAddresses();
            var found_boards = UdpLocatorV2.UdpServiceFinder.Find
                (
                new EthMotorBoardPeerDescription(),
                possibleBoards,
                timeout: 500
                ).OrderBy(d => d.Address.ToString());
            // The get-only collection is cleared and refilled in place, so anything bound to it
            // keeps the same instance.
            Boards.Clear();
            foreach (var board in found_boards)
            {
                Boards.Add(board);
            }
            // For example, two boards reporting the same address text form one group of count 2,
            // so the flag becomes true; names are checked the same way below.
            this.IsIPDuplicateFound =
                Boards.GroupBy(d => d.Address.ToString()).Any(d => d.Count() > 1);

            this.IsNameDuplicateFound =
                Boards.GroupBy(d => d.BoardName).Any(d => d.Count() > 1);

        }
        private async Task _RenameBoardAsync(EthMotorBoardPeerDescription target, string newName)
        {
            try
            {
                EthTopasBoard board = new EthTopasBoard(target.Address);
                board.SetBoardName(newName);
            }
            catch(Exception ex)
            {
                exceptionLogger.logException(ex);
            }
            finally
            {
                // Runs whether or not the rename threw, pausing one second before the rescan.
                await Task.Delay(1000);
                RefreshBoards();
            }
        }
        [PostSharpCommand]
        public ICommand RenameBoardCommand { get; private set; }
        public void RenameBoardAsync(EthMotorBoardPeerDescription board)
        {
            if (board is null) return;
            // The new name is read from the description's own BoardName, so a null, empty or
            // whitespace name sends nothing and triggers no refresh.
            if(!string.IsNullOrWhiteSpace(board.BoardName))
            {
                // Not awaited: this method returns at once while the rename, delay and refresh
                // continue on their own.
                _RenameBoardAsync(board, board.BoardName);
            }
        }


        [PostSharpCommand]
        public ICommand DebugBoardCommand { get; private set; }
        public void DebugBoardAsync(EthMotorBoardPeerDescription board)
        {
            if (board is null) return;
            var vm = new EthMotorBoardDebugViewModel(board);
            var window = new SimpleMetroWindow(
                new EthMotorBoardDebugView { DataContext = vm })
            {
                Title = "Eth board debug",
                SizeToContent = SizeToContent.WidthAndHeight
            };
            // Each window gets its own debug view model, which is disposed when that window
            // closes.
            window.Closed += (sender, e) => { vm.Dispose(); };
            window.Show();
        }

    }
}
