using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EvmeVia.Cameras
{
    /// <summary>
    /// Reaches the camera drivers through the static GetCameras, GetCamera and CleanUp methods of
    /// the camera types, as named by <see cref="CameraInfo.Type"/>.
    /// </summary>
    public static class CameraFactory
    {
        private static readonly HashSet<Type> usedCameraTypes = new HashSet<Type>();

        public static List<CameraInfo> GetCameras(params Type[] cameraTypes)
        {
            return cameraTypes
                .SelectMany(type => (List<CameraInfo>)type.GetMethod(nameof(GetCameras), BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null).Invoke(null, null))
                .ToList();
        }

        /// <summary>
        /// Null when the info names no camera type with a static GetCamera.
        /// </summary>
        public static ICamera GetCamera(CameraInfo cameraInfo)
        {
            var getCamera = cameraInfo.Type?.GetMethod(nameof(GetCamera), BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(CameraInfo) }, null);
            if (getCamera == null)
                return null;

            lock (usedCameraTypes)
                usedCameraTypes.Add(cameraInfo.Type);
            return (ICamera)getCamera.Invoke(null, new object[] { cameraInfo });
        }

        /// <summary>
        /// Calls CleanUp of every camera type handed out so far, so their drivers shut down.
        /// </summary>
        public static void Cleanup()
        {
            lock (usedCameraTypes)
            {
                foreach (var type in usedCameraTypes)
                    type.GetMethod(nameof(CameraBase.CleanUp), BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null)?.Invoke(null, null);
                usedCameraTypes.Clear();
            }
        }
    }
}
