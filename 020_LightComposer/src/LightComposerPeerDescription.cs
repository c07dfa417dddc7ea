/*
 * Extends the PeerDescription base type with a fixed "LightComposer" identifier, a serial number,
 * a REST port and a caller access-rights flag.
 */
using UdpLocatorV2;

namespace LightComposer
{
    public class LightComposerPeerDescription : PeerDescription
    {
        #region LightComposerPeerDescription members
        public override string Identifier => "LightComposer";
        public string SerialNumber { get; set; }
        public int RestPort { get; set; }
        public bool CallerHasAccessRights { get; set; }
        #endregion
    }
}
