// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the test-only fake hardware, whose interlock button a test presses. An open
// interlock holds every shutter closed; each release counts toward authentication by interlock.
using System.ServiceModel;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FakeHardwareService : IFakeHardwareService
    {
        private readonly DeviceState device;

        public FakeHardwareService(DeviceState device)
        {
            this.device = device;
        }

        public void SetFakeInterlockOpenClose(bool open)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.SetInterlock(open);
            });
        }
    }
}
