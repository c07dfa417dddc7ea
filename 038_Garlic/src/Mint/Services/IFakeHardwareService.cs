/*
 * WCF web contract for fake hardware: a PUT whose boolean body opens or closes the simulated
 * interlock.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IFakeHardwareService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "/OpenCloseInterlock", Method = "PUT")]
        [Description("Sets fake interlock if parameter is True, closes if false. Works only for fake hardware.")]
        void SetFakeInterlockOpenClose(bool open);
    }

}
