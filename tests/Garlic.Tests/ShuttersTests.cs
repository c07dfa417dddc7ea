/*
 * Drives one secondary shutter view model against a started device server. The view model changes
 * its displayed state only when Poll copies the server's shutter 0 state into it, so each request
 * is followed by Poll before the asserts. The test opens and closes the shutter, then opens the
 * fake interlock while laser and output view models watch. It checks that the shutter reads closed
 * for safety reasons until notice is cleared and the interlock drops, after which opening from the
 * output control opens it again.
 */
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using Mint.Abstractions;
using Mint.Services;
using Xunit;

[Collection("Device servers")]
public class ShuttersTests
{
    [Fact]
    public async Task Shutter_OpensAndCloses_AndTheInterlockHoldsItClosedUntilNotice()
    {
        using (var device = await Device.StartAsync())
        {
            var service = device.Services.ShutterInterlockService;
            // The delegate sends each open or close request straight to the interlock service for
            // index 0; the view model's own state is left for Poll to set.
            var shutter = new SecondaryShutterViewModel(0, open => service.SetOpenCloseIndexedShutter(new IndexedShutterMinimalState { Index = 0, IsShutterOpen = open }));
            void Poll() => shutter.UpdateState(service.GetState().Shutters.Single(d => d.Index == 0));
            // Before the first poll no server state has been copied in, so the shutter is
            // indeterminate.
            Assert.True(shutter.IsIndeterminate);

            shutter.IsOpen = true;
            // Setting IsOpen only sends the request, so the property still reads false until the
            // next Poll brings the server's answer.
            Assert.False(shutter.IsOpen);
            Poll();
            Assert.True(shutter.IsOpen);
            Assert.False(shutter.IsIndeterminate);
            Assert.True(shutter.IsMainShutter);

            shutter.CloseShutterCommand.Execute(null);
            Poll();
            Assert.True(shutter.IsClosed);

            var preferences = new InMemoryPreferences();
            // The output view model is built only so its interlock flags can be awaited; it and
            // the laser view model share the in-memory preferences.
            using (var laser = new LaserControlViewModel(device.Services, preferences))
            using (var output = new OutputControlViewModel(device.Services, preferences, new RecordingDialogs(), laser))
            {
                shutter.IsOpen = true;
                // Opening the fake interlock closes the shutter that was just asked to open.
                device.Channel<IFakeHardwareService>(MintServicesPaths.FakeHardware).SetFakeInterlockOpenClose(true);
                Poll();
                Assert.True(shutter.IsClosedForSafetyReasons);
                Assert.True(shutter.IsClosed);
                Assert.True(shutter.StateExceptUntilNotice);
                Assert.Equal("Interlock", shutter.ShutterTemporarilyClosedReasonsInfo);
                // The output view model learns of the interlock on its own, so this polls for up
                // to 10 s instead of asserting at once.
                Device.WaitUntil(() => output.IsInterlockOpen && output.IsShutterTemporarilyClosedDueSafetyReasons, 10, "interlock seen");

                shutter.StateExceptUntilNotice = false;
                device.Channel<IFakeHardwareService>(MintServicesPaths.FakeHardware).SetFakeInterlockOpenClose(false);
                Poll();
                Assert.False(shutter.IsClosedForSafetyReasons);
                // Once the interlock drops the safety reason is gone, but the shutter stays
                // closed: it is not reopened by itself.
                Assert.True(shutter.IsClosed);
                Device.WaitUntil(() => !output.IsInterlockOpen, 10, "interlock closed");

                output.IsShutterOpen = true;
                Device.WaitUntil(() => output.IsShutterOpen, 10, "main shutter open");
                Poll();
                Assert.True(shutter.IsOpen);
            }
        }
    }
}
