// Stand-in for the SpinnakerNET camera SDK (a device; not served): the system, which lists the one
// simulated camera (ManagedSystem.SimulatedCamera; set its Attached to false to unplug it).
using System;
using System.Collections.Generic;

namespace SpinnakerNET
{
    public class SpinnakerException : Exception
    {
        public SpinnakerException(string message) : this(message, Error.SPINNAKER_ERR_ERROR) { }

        public SpinnakerException(string message, Error errorCode) : base(message) { ErrorCode = errorCode; }

        public Error ErrorCode { get; }
    }

    public struct LibraryVersion
    {
        public int major;
        public int minor;
        public int type;
        public int build;
    }

    public class ManagedSystem : IDisposable
    {
        private bool disposed;

        /// <summary>The one camera on the simulated bus.</summary>
        public static ManagedCamera SimulatedCamera { get; } = new ManagedCamera();

        public LibraryVersion GetLibraryVersion()
        {
            CheckNotDisposed();
            var version = typeof(ManagedSystem).Assembly.GetName().Version;
            return new LibraryVersion { major = version.Major, minor = version.Minor, type = version.Build, build = version.Revision };
        }

        public List<IManagedCamera> GetCameras()
        {
            CheckNotDisposed();
            var cameras = new List<IManagedCamera>();
            if (SimulatedCamera.Attached)
                cameras.Add(SimulatedCamera);
            return cameras;
        }

        public void Dispose() => disposed = true;

        private void CheckNotDisposed()
        {
            if (disposed)
                throw new SpinnakerException("Spinnaker: The system instance has been released. [-1002]", Error.SPINNAKER_ERR_NOT_INITIALIZED);
        }
    }
}
