namespace Windows.Win32.Networking.WinSock
{
    /// <summary>An IPv6 socket address.</summary>
    internal partial struct SOCKADDR_IN6
    {
        /// <summary>The address family, AF_INET6.</summary>
        internal ADDRESS_FAMILY sin6_family;

        /// <summary>The port, in network byte order.</summary>
        internal ushort sin6_port;

        /// <summary>The IPv6 flow information.</summary>
        internal uint sin6_flowinfo;

        /// <summary>The IPv6 address.</summary>
        internal IN6_ADDR sin6_addr;

        /// <summary>The scope (zone) identifier of the address.</summary>
        internal uint sin6_scope_id;
    }
}
