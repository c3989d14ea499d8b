/*
 * COM collection of firewall rules. Add inserts a rule, Item looks one up by name, and the
 * inherited IEnumerable lets callers walk the rules with foreach.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib {
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), ComImport]
    [TypeIdentifier]
    public interface INetFwRules : IEnumerable {
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Add([In] [MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

        /// <summary>
        /// The rule name is passed in as a BSTR.
        /// </summary>
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        INetFwRule Item([In] [MarshalAs(UnmanagedType.BStr)] string Name);
    }
}
