// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the main shutter (index 0) and the indexed shutters. A shutter opens only when
// nothing holds it closed (the interlock, a motor in a forbidden range).
using System.Linq;
using System.ServiceModel;
using Mint.Abstractions;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ShutterInterlockService : IShutterInterlockService
    {
        private readonly DeviceState device;

        public ShutterInterlockService(DeviceState device)
        {
            this.device = device;
        }

        public ShutterInterlockState GetState()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    return new ShutterInterlockState
                    {
                        Shutters = device.Shutters.Select(d => new IndexedShutterState
                        {
                            Index = d.Index,
                            Name = d.Name,
                            IsHidden = d.IsHidden,
                            IsShutterOpen = d.IsShutterOpen,
                            IsClosedUntilNotice = d.IsClosedUntilNotice,
                            StateExceptUntilNotice = d.StateExceptUntilNotice,
                            UntilNoticeCloseIDs = d.UntilNoticeCloseIDs.ToList(),
                        }).ToList()
                    };
                }
            });
        }

        public bool GetIsShutterOpen()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.FindShutter(0).IsShutterOpen;
            });
        }

        /// <summary>
        /// The shutters linked with the main shutter follow it.
        /// </summary>
        public void SetOpenCloseShutter(bool open)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.SetShutter(0, open);
            });
        }

        public void SetOpenCloseIndexedShutter(IndexedShutterMinimalState state)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.SetShutter(state.Index, state.IsShutterOpen);
            });
        }

        public void CloseLaserOutputBeforeChangingShutter(bool close)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.CloseLaserOutputBeforeChangingShutter = close;
            });
        }
    }
}
