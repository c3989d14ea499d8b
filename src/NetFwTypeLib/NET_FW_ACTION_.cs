/*
 * Firewall rule actions with implicit values 0, 1 and 2, matched to the type library by
 * TypeIdentifier.
 */
using System.Runtime.InteropServices;

namespace NetFwTypeLib {
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
    public enum NET_FW_ACTION_ {
        NET_FW_ACTION_BLOCK,
        NET_FW_ACTION_ALLOW,
        NET_FW_ACTION_MAX
    }
}
