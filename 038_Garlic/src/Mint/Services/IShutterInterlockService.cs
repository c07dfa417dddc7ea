using Mint.Abstractions;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Contract for the main shutter, the indexed secondary shutters and the interlock.
    /// </summary>
    [ServiceContract]
    public interface IShutterInterlockService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Gets state of all shutters.")]
        ShutterInterlockState GetState();

        [OperationContract]
        [WebGet(UriTemplate = "/IsShutterOpen")]
        [Description("Returns true if main shutter is open.")]
        bool GetIsShutterOpen();

        [OperationContract]
        [WebInvoke(UriTemplate = "/OpenCloseShutter", Method = "PUT")]
        [Description("Opens main shutter if parameter is True, closes if false.")]
        void SetOpenCloseShutter(bool open);

        /// <summary>
        /// The shutter is selected by the Index of the state; the other indexed shutters keep
        /// their state.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/OpenCloseIndexedShutter", Method = "PUT")]
        [Description("Opens or closes shutter with given index.")]
        void SetOpenCloseIndexedShutter(IndexedShutterMinimalState state);

        [OperationContract]
        [WebInvoke(UriTemplate = "/CloseLaserOutputBeforeChangingShutter", Method = "PUT")]
        [Description("If parameter is True, laser output is closed while a shutter is changing its state.")]
        void CloseLaserOutputBeforeChangingShutter(bool close);
    }
}
