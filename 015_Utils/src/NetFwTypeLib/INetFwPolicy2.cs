/*
 * COM interop view of the Windows Firewall policy object exposing only the active profile types
 * and the rule collection; the vtable gap method reserves the skipped slots so Rules binds to its
 * slot.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), TypeIdentifier]
    public interface INetFwPolicy2
    {
        [DispId(1)]
        int CurrentProfileTypes { [DispId(1)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

        void _VtblGap1_10();

        [DispId(7)]
        INetFwRules Rules { [DispId(7)] [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
