namespace Windows.Win32.Networking.WinSock
{
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// An IPv4 or IPv6 socket address; the si_family member, which overlays the family of both
    /// halves, tells which one is valid.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal partial struct SOCKADDR_INET
    {
        /// <summary>An IPv4 address, valid when si_family is AF_INET.</summary>
        [FieldOffset(0)]
        internal SOCKADDR_IN Ipv4;

        /// <summary>An IPv6 address, valid when si_family is AF_INET6.</summary>
        [FieldOffset(0)]
        internal SOCKADDR_IN6 Ipv6;

        /// <summary>The address family.</summary>
        [FieldOffset(0)]
        internal ADDRESS_FAMILY si_family;
    }
}
