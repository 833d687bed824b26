namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::Windows.Win32.Networking.WinSock;

    /// <summary>An IP address prefix: an address and the number of leading bits that form the prefix.</summary>
    internal partial struct IP_ADDRESS_PREFIX
    {
        /// <summary>The prefix address.</summary>
        internal SOCKADDR_INET Prefix;

        /// <summary>The prefix length in bits: 0 to 32 for IPv4, 0 to 128 for IPv6.</summary>
        internal byte PrefixLength;
    }
}
