namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.InteropServices;

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal unsafe partial struct MIB_TCPROW_LH
    {
        internal MIB_TCPROW_LH._Anonymous_e__Union Anonymous;

#pragma warning disable CS0169
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        [StructLayout(LayoutKind.Explicit)]
        internal unsafe partial struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            private uint _dwState;

            [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            internal MIB_TCP_STATE State;

            internal MIB_TCP_STATE dwState
            {
                get => (MIB_TCP_STATE)this._dwState;
                set => this._dwState = (uint)value;
            }
        }

#pragma warning restore CS0169
        internal uint dwLocalAddr;

        internal uint dwLocalPort;

        internal uint dwRemoteAddr;

        internal uint dwRemotePort;
    }
}
