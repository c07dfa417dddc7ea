using System.Net;
using System.Threading.Tasks;
using EthMotorBoard;
using Garlic;
using Mint.Abstractions.Services;
using Mint.Hardware.EthMotorBoardV0;
using UdpLocatorV2;
using Xunit;

public class EthMotorBoardDebugTests
{
    [Fact]
    public async Task CommandsAndReplies()
    {
        using (var board = new EthMotorBoardStandIn("P1_B_1", "00:80:e1:00:00:01", "2.3.1"))
        {
            EthTopasBoard.Port = board.CommandPort;
            var vm = new EthMotorBoardDebugViewModel(new EthMotorBoardPeerDescription { Address = IPAddress.Loopback, BoardName = "P1_B_1" });
            vm.CommandText = "SET_BOARD_NAME P1_B_2";
            await vm.SendAsync();
            vm.CommandText = "GET_SOMETHING";
            Assert.True(vm.SendCommand.CanExecute(null));
            await vm.SendAsync();
            Assert.Equal(new[] { "> SET_BOARD_NAME P1_B_2", "< OK", "> GET_SOMETHING", "< INVALID_COMMAND" }, vm.Log);
            Assert.Equal("P1_B_2", board.BoardName);
            vm.Dispose();
        }
    }
}
