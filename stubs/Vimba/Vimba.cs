// Stand-in for the Vimba camera SDK (a device; not served): the system, which after Startup lists the one
// simulated camera and opens it by its id; Shutdown closes it, and the system must be started again
// before the camera is listed or opened.
using System;
using System.Collections.ObjectModel;

namespace AVT.VmbAPINET
{
    [Flags]
    public enum VmbAccessModeType
    {
        VmbAccessModeFull = 1,
        VmbAccessModeRead = 2
    }

    public enum VmbFrameStatusType
    {
        VmbFrameStatusComplete = 0,
        VmbFrameStatusTooSmall = -2
    }

    public class VimbaException : Exception
    {
        public VimbaException(string message) : base(message) { }
    }

    public class CameraCollection : ReadOnlyCollection<Camera>
    {
        internal CameraCollection(params Camera[] cameras) : base(cameras) { }
    }

    public class Vimba
    {
        private static readonly Camera SimulatedCamera = new Camera();
        private bool started;

        public void Startup()
        {
            started = true;
        }

        public void Shutdown()
        {
            started = false;
            SimulatedCamera.CloseOnShutdown();
        }

        public CameraCollection Cameras
        {
            get
            {
                CheckStarted();
                return new CameraCollection(SimulatedCamera);
            }
        }

        public Camera OpenCameraByID(string id, VmbAccessModeType accessMode)
        {
            CheckStarted();
            if (id != SimulatedCamera.Id)
                throw new VimbaException($"Camera {id} not found");
            SimulatedCamera.Open();
            return SimulatedCamera;
        }

        private void CheckStarted()
        {
            if (!started)
                throw new VimbaException("Vimba system not started");
        }
    }
}
