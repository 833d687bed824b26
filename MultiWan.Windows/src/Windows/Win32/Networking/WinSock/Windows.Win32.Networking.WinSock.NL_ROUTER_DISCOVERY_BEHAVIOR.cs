namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Router discovery behavior of an interface (nldef.h).</summary>
    internal enum NL_ROUTER_DISCOVERY_BEHAVIOR
    {
        RouterDiscoveryDisabled = 0,
        RouterDiscoveryEnabled = 1,
        RouterDiscoveryDhcp = 2,
        RouterDiscoveryUnchanged = -1,
    }
}
