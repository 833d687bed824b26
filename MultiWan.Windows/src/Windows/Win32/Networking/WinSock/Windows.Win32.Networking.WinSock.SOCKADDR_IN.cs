namespace Windows.Win32.Networking.WinSock
{
    /// <summary>An IPv4 socket address.</summary>
    internal partial struct SOCKADDR_IN
    {
        /// <summary>The address family, AF_INET.</summary>
        internal ADDRESS_FAMILY sin_family;

        /// <summary>The port, in network byte order.</summary>
        internal ushort sin_port;

        /// <summary>The IPv4 address.</summary>
        internal IN_ADDR sin_addr;

        /// <summary>Reserved; zero.</summary>
        internal __byte_8 sin_zero;
    }
}
