namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Where the prefix of a unicast address came from (nldef.h).</summary>
    internal enum NL_PREFIX_ORIGIN
    {
        IpPrefixOriginOther = 0,
        IpPrefixOriginManual = 1,
        IpPrefixOriginWellKnown = 2,
        IpPrefixOriginDhcp = 3,
        IpPrefixOriginRouterAdvertisement = 4,
        IpPrefixOriginUnchanged = 16,
    }
}
