/*
 * Declares the HTTP operations on stored presets. GetAll lists them and SaveCurrent stores the
 * current output as a new one, while SetName and Delete find a preset by its GUID.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Contract for the output presets stored on the device, each identified by its GUID.
    /// </summary>
    [ServiceContract]
    public interface IPresetsService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/All")]
        [Description("Gets all saved presets.")]
        List<PresetData> GetAll();

        /// <summary>
        /// None of these UriTemplates has a placeholder, so the name, the PresetNameData and the
        /// GUID all arrive as the request body, even for DELETE.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SaveCurrent", Method = "POST")]
        [Description("Saves current output as a new preset with given name.")]
        void SaveCurrent(string name);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Name", Method = "PUT")]
        [Description("Renames preset with matching GUID.")]
        void SetName(PresetNameData data);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Preset", Method = "DELETE")]
        [Description("Deletes preset with matching GUID.")]
        void Delete(string guid);
    }
}
