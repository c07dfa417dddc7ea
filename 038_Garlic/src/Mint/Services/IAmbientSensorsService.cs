/*
 * WCF web contract with one operation, an HTTP GET on /State that returns the latest ambient
 * sensor readings.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IAmbientSensorsService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Get last measured values for all integrated ambient sensors")]
        AmbientSensorsData GetState();
    }

}
