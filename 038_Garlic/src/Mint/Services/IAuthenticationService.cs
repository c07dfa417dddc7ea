/*
 * WCF web contract for granting a caller access. One GET reports whether the caller has access,
 * and three POST routes start interlock-button authentication keyed on the caller, on an explicit
 * IP or on an explicit PC name. A second GET reports progress. A client without access starts one
 * of the POST routes and then polls the status route.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IAuthenticationService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/CallerHasAccess")]
        [Description("Returns true if caller can access all services. If he does not, call /StartAuthenticationByInterlock and repeatedly press interlock to grant access.")]
        bool GetCallerHasAccess();

        [OperationContract]
        [WebGet(UriTemplate = "/UsersWithAccessRights")]
        [Description("Returns list of user with access rights.")]
        List<AuthenticatedUser> GetUsersWithAccessRights();

        /// <summary>
        /// The ip string is not in the UriTemplate, so WCF reads it from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StartAuthenticationByInterlockExplicitIP", Method = "POST")]
        [Description("Start authentication for specific IP address. User has to repeatedly press interlock button to authenticate device.")]
        void StartAuthenticationByInterlockWithIP(string ip);

        /// <summary>
        /// PCName also comes from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StartAuthenticationByInterlockExplicitPCName", Method = "POST")]
        [Description("Start authentication for specific PC name. User has to repeatedly press interlock button to authenticate device.")]
        void StartAuthenticationByInterlockWithPCName(string PCName);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StartAuthenticationByInterlock", Method = "POST")]
        [Description("Start authentication. User has to repeatedly press interlock button to authenticate device. PC name will be used to identify user with fallback to IP address.")]
        void StartAuthenticationByInterlock();

        /// <summary>
        /// The order of the attributes has no effect; WebGet still makes this a GET route.
        /// </summary>
        [OperationContract]
        [Description("Get status of authentication currently in progress.")]
        [WebGet(UriTemplate = "/AuthenticationStatus")]
        AutheticationStatus GetAuthenticationStatus();
    }


}
