/*
 * Exposes a subset of a firewall rule's properties through COM: name, description, protocol, local
 * ports, direction, interface types, enabled flag and action. Each accessor carries the dispatch
 * id of the COM member it binds to. The runtime supplies every body, so the ids and the GUID must
 * match the type library. String properties cross as BSTRs in both directions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib {
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), ComImport]
    [TypeIdentifier]
    public interface INetFwRule {
        [DispId(1)]
        string Name {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            // Setters take their value as an [In] parameter, so nothing is marshalled back to the
            // caller.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(2)]
        string Description {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Protocol is a plain int; no enum for it is defined alongside these types.
        /// </summary>
        [DispId(5)]
        int Protocol {
            [DispId(5)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(5)]
            [param: In]
            set;
        }

        /// <summary>
        /// LocalPorts is one BSTR rather than a collection.
        /// </summary>
        [DispId(6)]
        string LocalPorts {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(6)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Direction uses NET_FW_RULE_DIRECTION_, whose members start at 1.
        /// </summary>
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction {
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(11)]
            [param: In]
            set;
        }

        /// <summary>
        /// InterfaceTypes is likewise a single BSTR.
        /// </summary>
        [DispId(13)]
        string InterfaceTypes {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(13)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(13)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Enabled has no MarshalAs, so it uses the default boolean marshalling for COM.
        /// </summary>
        [DispId(14)]
        bool Enabled {
            [DispId(14)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(14)]
            [param: In]
            set;
        }

        /// <summary>
        /// Action uses NET_FW_ACTION_, whose first member, block, is 0.
        /// </summary>
        [DispId(18)]
        NET_FW_ACTION_ Action {
            [DispId(18)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(18)]
            [param: In]
            set;
        }
    }
}
