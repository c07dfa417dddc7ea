/*
 * Declares the HTTP operations on saved motor positions: listing, saving, deleting and recalling
 * them, plus reading and writing the filter that decides which motors a recall moves. Saved
 * positions are keyed by GUID. No UriTemplate has a placeholder, so every operation's single
 * parameter travels as the request body.
 */
using Mint.Abstractions;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Contract for the motor positions saved on the device, each identified by its GUID, and for
    /// the filter that limits which motors a recall moves.
    /// </summary>
    [ServiceContract]
    public interface ISavedMotorPositionsService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/SavedPositions")]
        [Description("Gets all saved motor positions.")]
        List<SavedMotorPosition> GetAllSavedPostions();

        /// <summary>
        /// A position whose GUID matches a saved one overwrites it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/AddNewSavedPosition", Method = "POST")]
        [Description("Saves given motor position. Position with the same GUID is overwritten.")]
        void AddNewSavedPosition(SavedMotorPosition position);

        /// <summary>
        /// Unlike AddNewSavedPosition, the caller sends only a name and folder in a
        /// SmallSavedMotorPosition, and the device supplies the motor positions itself.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/AddCurrentPositionAsSaved", Method = "POST")]
        [Description("Saves current positions of all motors under given name and folder.")]
        void AddCurrentPositionAsSaved(SmallSavedMotorPosition position);

        [OperationContract]
        [WebInvoke(UriTemplate = "/SavedPosition", Method = "DELETE")]
        [Description("Deletes saved position with matching GUID.")]
        void DeleteSavedPosition(string guid);

        /// <summary>
        /// Moves only the motors that the filter set with SetMotorsToMoveOrNotFilter allows.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/MoveMotorsToPosition", Method = "POST")]
        [Description("Moves motors to saved position with matching GUID.")]
        void MoveMotorsToPosition(string guid);

        [OperationContract]
        [WebGet(UriTemplate = "/MotorsToMoveOrNotFilter")]
        [Description("Gets filter of motors that are moved when saved position is recalled.")]
        MoveMotorFilterInfo GetMotorsToMoveOrNotFilter();

        /// <summary>
        /// Replaces the stored filter; later recalls through MoveMotorsToPosition use it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetMotorsToMoveOrNotFilter", Method = "PUT")]
        [Description("Sets filter of motors that are moved when saved position is recalled.")]
        void SetMotorsToMoveOrNotFilter(MoveMotorFilterInfo filter);
    }
}
