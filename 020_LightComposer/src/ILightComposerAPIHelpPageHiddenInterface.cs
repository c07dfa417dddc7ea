/*
 * Declares a separate WCF contract that serves an HTML help page at GET /API as an unwrapped
 * stream, outside the API's operation contracts.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace LightComposer
{
    [ServiceContract]
    interface ILightComposerAPIHelpPageHiddenInterface
    {
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/API", BodyStyle = WebMessageBodyStyle.Bare)]
        [Description("HTM  help page. Not a part of the API.")]
        Stream GetHelpPage();
    }

}
