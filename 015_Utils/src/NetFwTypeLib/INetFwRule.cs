// Stand-in for the NetFwTypeLib interop type INetFwRule (the firewall type library is not served):
// one firewall rule, declared with the three members this library reads.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), TypeIdentifier]
    public interface INetFwRule
    {
        [DispId(1)]
        string Name { [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

        void _VtblGap1_25();

        [DispId(14)]
        bool Enabled { [DispId(14)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

        void _VtblGap2_7();

        [DispId(18)]
        NET_FW_ACTION_ Action { [DispId(18)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
