using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// The separation configurations, and the images their messengers show.
    /// </summary>
    [ServiceContract]
    public interface ISeparationConfigurationService : IConfigurationSystemService
    {
        /// <summary>
        /// Stores the image under a temporary name, which is returned; RenameImage gives it its
        /// final name.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Images", Method = "POST")]
        [Description("Uploads an image for separation messengers. Returns its temporary name.")]
        string UploadImage(Stream image);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Images/Rename", Method = "POST")]
        [Description("Renames a stored image.")]
        void RenameImage(OldNameNewName names);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Images", Method = "DELETE")]
        [Description("Deletes a stored image.")]
        void DeleteImage(string imageName);

        [OperationContract]
        [WebGet(UriTemplate = "/Images")]
        [Description("Gets the names of all stored images.")]
        List<string> GetAvailableImages();
    }
}
