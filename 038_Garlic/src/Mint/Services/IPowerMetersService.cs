using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Read-only contract that reports the last measured values of the power meters.
    /// </summary>
    [ServiceContract]
    public interface IPowerMetersService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Get last measured values for all power meters")]
        List<PowerMeterData> GetState();
    }
}
