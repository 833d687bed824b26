namespace Windows.Win32.Networking.WinSock
{
    /// <summary>An IPv6 address.</summary>
    internal partial struct IN6_ADDR
    {
        internal IN6_ADDR._u_e__Union u;

        internal partial struct _u_e__Union
        {
            /// <summary>The address as sixteen bytes in network order.</summary>
            internal __byte_16 Byte;
        }
    }
}
