/*
 * WCF web contract for versioning the device configuration. It creates restore points, restores
 * some or all files from a commit, fetches single files or whole-configuration zips, lists
 * history, and compares commits with each other or with the current state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IConfigurationSourceControlService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "/CreateConfigurationRestorePoint", Method = "PUT")]
        [Description("Creates restore point for complete current configuration of device. If there are no changes empty commit won't be made.")]
        string CreateConfigurationRestorePoint(string commitMessage);

        /// <summary>
        /// The parameter, named commitMessage, is a ConfigurationRestoreSettings read from the
        /// request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/RestoreConfigurationToCommit", Method = "PUT")]
        [Description("Rstores whole configuration or some of the files to previous commit. Non-restored files are kept from current configuration. This method causes server to reload.")]
        void RestoreConfigurationToCommit(ConfigurationRestoreSettings commitMessage);

        /// <summary>
        /// Two obsolete zip exports: this POST takes the sha in the body, and the GET below takes
        /// it in the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetFullServerConfigurationAsZip", Method = "POST")]
        [Obsolete]
        Stream GetFullServerConfigurationAsZip(string commitSha);

        [OperationContract]
        [WebGet(UriTemplate = "/GetFullServerConfigurationAsZip/{commitSha}")]
        [Obsolete]
        Stream GetFullServerConfigurationAsZip2(string commitSha);

        /// <summary>
        /// Clients must use the route text /GetSingeFile as written; the URL does not come from the
        /// method name.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetSingeFile", Method = "POST")]
        Stream GetSingleFile(ConfSourceControlFileID id);

        [OperationContract]
        [WebGet(UriTemplate = "/GetAllCommitsHistory")]
        ConfSourceControlHistory GetAllCommitsHistory();

        [OperationContract]
        [WebGet(UriTemplate = "/GetFullCommitInfo/{commitSha}")]
        ConfSourceControlCommitFullInfo GetFullCommitInfo(string commitSha);

        /// <summary>
        /// Both shas bind from the path template, so /CompareTwoCommits/A=abc&amp;B=def sets
        /// BaseCommitSha to abc and BCommitSha to def.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/CompareTwoCommits/A={BaseCommitSha}&B={BCommitSha}")]
        ConfSourceControlCommitFullInfo CompareTwoCommits(string BaseCommitSha, string BCommitSha);


        [OperationContract]
        [WebGet(UriTemplate = "/CompareCommitToCurrentState/{commitSha}")]
        ConfSourceControlCommitFullInfo CompareCommitToCurrentState(string commitSha);
    }

}
