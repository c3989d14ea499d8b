/*
 * COM interface for the firewall policy's Rules collection, bound through its GUID and dispatch id
 * to the Windows Firewall type library.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib {
    [Guid("98325047-C671-4174-8D81-DEFCD3F03186"), ComImport]
    [TypeIdentifier]
    public interface INetFwPolicy2 {
        [DispId(7)]
        INetFwRules Rules {
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(7)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }
    }
}
