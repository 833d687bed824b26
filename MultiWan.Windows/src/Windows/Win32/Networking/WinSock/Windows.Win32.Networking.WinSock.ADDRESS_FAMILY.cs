namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Address families used by the IP Helper functions (ws2def.h).</summary>
    internal enum ADDRESS_FAMILY : ushort
    {
        /// <summary>Unspecified: both IPv4 and IPv6 where a function accepts it.</summary>
        AF_UNSPEC = 0,

        /// <summary>IPv4.</summary>
        AF_INET = 2,

        /// <summary>IPv6.</summary>
        AF_INET6 = 23,
    }
}
