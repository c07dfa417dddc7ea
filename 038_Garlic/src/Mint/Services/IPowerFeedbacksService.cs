/*
 * Declares the HTTP operations of the power feedbacks. GetState returns every feedback's state as
 * one list, and the other operations act on the feedback picked by index. The PUT operations take
 * index from the query string and their value from the body. IsFeedbackEnabled and Setpoint are
 * setters despite their names, and only GetState reads state back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Contract for the power locks, each keeping the power measured by one power meter at its
    /// setpoint; a lock is selected by its index.
    /// </summary>
    [ServiceContract]
    public interface IPowerFeedbacksService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Gets state of all power feedbacks.")]
        List<PowerFeedbackData> GetState();

        [OperationContract]
        [WebInvoke(UriTemplate = "/IsFeedbackEnabled?index={index}", Method = "PUT")]
        [Description("Enables power feedback with given index if parameter is True, disables if false.")]
        void IsFeedbackEnabled(int index, bool enabled);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Setpoint?index={index}", Method = "PUT")]
        [Description("Sets setpoint of power feedback with given index.")]
        void Setpoint(int index, double value);

        /// <summary>
        /// This UriTemplate has no index placeholder, so WCF takes index from the POST body rather
        /// than the query string; the two PID operations below work the same way.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CurrentAsSetpoint", Method = "POST")]
        [Description("Sets currently measured power as setpoint of power feedback with given index.")]
        void CurrentAsSetpoint(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StartMeasuringPIDParams", Method = "POST")]
        [Description("Starts measuring PID parameters of power feedback with given index.")]
        void StartMeasuringPIDParams(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopMeasuringPIDParams", Method = "POST")]
        [Description("Stops measuring PID parameters of power feedback with given index.")]
        void StopMeasuringPIDParams(int index);
    }
}
