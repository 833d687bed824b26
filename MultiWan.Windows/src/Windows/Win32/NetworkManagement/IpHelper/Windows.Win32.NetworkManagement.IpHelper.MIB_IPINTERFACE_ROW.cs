namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::Windows.Win32.Foundation;
    using global::Windows.Win32.NetworkManagement.Ndis;
    using global::Windows.Win32.Networking.WinSock;

    /// <summary>
    /// Per-family IP settings of one interface. GetIpInterfaceEntry fills it in place from the
    /// Family and InterfaceLuid (or InterfaceIndex) the caller sets.
    /// </summary>
    internal partial struct MIB_IPINTERFACE_ROW
    {
        /// <summary>The address family, AF_INET or AF_INET6.</summary>
        internal ADDRESS_FAMILY Family;

        /// <summary>The LUID of the interface.</summary>
        internal NET_LUID_LH InterfaceLuid;

        /// <summary>The index of the interface.</summary>
        internal uint InterfaceIndex;

        internal uint MaxReassemblySize;

        internal ulong InterfaceIdentifier;

        internal uint MinRouterAdvertisementInterval;

        internal uint MaxRouterAdvertisementInterval;

        internal BOOLEAN AdvertisingEnabled;

        internal BOOLEAN ForwardingEnabled;

        internal BOOLEAN WeakHostSend;

        internal BOOLEAN WeakHostReceive;

        /// <summary>Whether the interface metric is chosen automatically from the link speed.</summary>
        internal BOOLEAN UseAutomaticMetric;

        internal BOOLEAN UseNeighborUnreachabilityDetection;

        internal BOOLEAN ManagedAddressConfigurationSupported;

        internal BOOLEAN OtherStatefulConfigurationSupported;

        internal BOOLEAN AdvertiseDefaultRoute;

        internal NL_ROUTER_DISCOVERY_BEHAVIOR RouterDiscoveryBehavior;

        internal uint DadTransmits;

        internal uint BaseReachableTime;

        internal uint RetransmitTime;

        internal uint PathMtuDiscoveryTimeout;

        internal NL_LINK_LOCAL_ADDRESS_BEHAVIOR LinkLocalAddressBehavior;

        internal uint LinkLocalAddressTimeout;

        internal __uint_16 ZoneIndices;

        internal uint SitePrefixLength;

        /// <summary>The interface metric, added to each route's metric on this interface.</summary>
        internal uint Metric;

        /// <summary>The network-layer MTU of the interface.</summary>
        internal uint NlMtu;

        /// <summary>Whether the interface is connected.</summary>
        internal BOOLEAN Connected;

        internal BOOLEAN SupportsWakeUpPatterns;

        internal BOOLEAN SupportsNeighborDiscovery;

        internal BOOLEAN SupportsRouterDiscovery;

        internal uint ReachableTime;

        internal NL_INTERFACE_OFFLOAD_ROD TransmitOffload;

        internal NL_INTERFACE_OFFLOAD_ROD ReceiveOffload;

        internal BOOLEAN DisableDefaultRoutes;
    }
}
