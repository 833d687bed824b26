namespace Windows.Win32.Networking.WinSock
{
    using global::System.Runtime.InteropServices;

    /// <summary>An IPv4 address, readable as four bytes or as one value in network byte order.</summary>
    internal partial struct IN_ADDR
    {
        internal IN_ADDR._S_un_e__Union S_un;

        [StructLayout(LayoutKind.Explicit)]
        internal partial struct _S_un_e__Union
        {
            /// <summary>The address as four bytes, s_b1 first on the wire.</summary>
            [FieldOffset(0)]
            internal _S_un_b_e__Struct S_un_b;

            /// <summary>The address as one value; its bytes in memory are in network order.</summary>
            [FieldOffset(0)]
            internal uint S_addr;

            internal partial struct _S_un_b_e__Struct
            {
                internal byte s_b1;

                internal byte s_b2;

                internal byte s_b3;

                internal byte s_b4;
            }
        }
    }
}
