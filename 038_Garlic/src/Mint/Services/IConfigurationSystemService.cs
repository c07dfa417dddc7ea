/*
 * WCF web contract for managing stored device configurations identified by GUIDs. It uploads a
 * configuration to overwrite the active one or to add it alongside the others, and it clones,
 * deletes and activates configurations. It also downloads the active configuration, lists what
 * exists, and reads the active GUID and hash.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IConfigurationSystemService
    {
       
        /// <summary>
        /// Because the operation takes a single Stream, it receives the raw request body rather
        /// than a deserialized object.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/OverwriteActiveConfiguration", Method = "PUT")]
        [Description("Uploads new configuration. Warning! This will overwrite existing configuration.")]
        string OverwriteActiveConfiguration(Stream stream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/SetActiveConfiguration", Method = "POST")]
        [Description("Sets one of exisisting configurations as active if matching GUID is found.")]
        void SetActiveConfiguration(string guid);

        /// <summary>
        /// The route is just /Configuration with DELETE; the guid comes from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Configuration", Method = "DELETE")]
        [Description("Deletes one of exisisting configurations if matching GUID is found. Returns true if succeded.")]
        bool DeleteConfiguration(string guid);

        [OperationContract]
        [WebInvoke(UriTemplate = "/AddNewConfiguration", Method = "POST")]
        [Description("Uploads new  configuration. This configuration won't be set as active and will not overwrite any configurations unless theirs GUIDs match.")]
        void AddNewConfiguration(Stream stream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/CloneConfiguration", Method = "POST")]
        [Description("Add new configuration by cloning one that already exists. New configuration won't be set as active and will not overwrite any configurations. GUID is returned.")]
        string CloneConfiguration(string guidOfCOnfigurationToClone);

        /// <summary>
        /// POST with no parameters that returns the configuration as a raw stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetActiveConfiguration", Method = "POST")]
        Stream GetActiveConfiguration();

        [OperationContract]
        [WebGet(UriTemplate = "/ActiveConfigurationGUID")]
        [Description("Get GUID of active configuration.")]
        string GetActiveConfigurationGUID();

        /// <summary>
        /// This shares its path with AvailableConfigurationsSimple below; WCF tells them apart by
        /// HTTP method, with POST here returning a raw stream and GET returning a typed list.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/AvailableConfigurations", Method = "POST")]
        Stream AvailableConfigurations();

        [OperationContract]
        [WebGet(UriTemplate = "/AvailableConfigurations")]
        [Description("Get list of all available configurations names and Guids.")]
        List<SimpleConfigurationInfo> AvailableConfigurationsSimple();

        /// <summary>
        /// WebInvoke with Method GET behaves like WebGet.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ActiveConfigurationHash", Method = "GET")]
        string ActiveConfigurationHash();
    }

}
