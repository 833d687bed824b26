namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::Windows.Win32.Foundation;
    using global::Windows.Win32.NetworkManagement.Ndis;
    using global::Windows.Win32.Networking.WinSock;

    /// <summary>
    /// One IP route entry. A route is identified by its interface (LUID, or index when the LUID is
    /// zero), destination prefix and next hop.
    /// </summary>
    internal partial struct MIB_IPFORWARD_ROW2
    {
        /// <summary>The LUID of the route's interface.</summary>
        internal NET_LUID_LH InterfaceLuid;

        /// <summary>The index of the route's interface.</summary>
        internal uint InterfaceIndex;

        /// <summary>The destination prefix.</summary>
        internal IP_ADDRESS_PREFIX DestinationPrefix;

        /// <summary>The next hop; the unspecified address for an on-link route.</summary>
        internal SOCKADDR_INET NextHop;

        /// <summary>The site prefix length.</summary>
        internal byte SitePrefixLength;

        /// <summary>The valid lifetime in seconds; 0xffffffff is infinite.</summary>
        internal uint ValidLifetime;

        /// <summary>The preferred lifetime in seconds; 0xffffffff is infinite.</summary>
        internal uint PreferredLifetime;

        /// <summary>The route metric, added to the interface metric to rank routes.</summary>
        internal uint Metric;

        /// <summary>The routing protocol that added the route.</summary>
        internal NL_ROUTE_PROTOCOL Protocol;

        /// <summary>Whether the route is a loopback route.</summary>
        internal BOOLEAN Loopback;

        /// <summary>Whether the route is used for address autoconfiguration.</summary>
        internal BOOLEAN AutoconfigureAddress;

        /// <summary>Whether the route is published in router advertisements.</summary>
        internal BOOLEAN Publish;

        /// <summary>Whether the route is immortal (its lifetimes never expire).</summary>
        internal BOOLEAN Immortal;

        /// <summary>The age of the route in seconds.</summary>
        internal uint Age;

        /// <summary>How the route was created.</summary>
        internal NL_ROUTE_ORIGIN Origin;
    }
}
