// Stand-in for the NetFwTypeLib interop enum NET_FW_ACTION_ (the firewall type library is not
// served): what a firewall rule does with the traffic it matches.
namespace NetFwTypeLib
{
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2
    }
}
