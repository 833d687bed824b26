namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Where the interface identifier of a unicast address came from (nldef.h).</summary>
    internal enum NL_SUFFIX_ORIGIN
    {
        NlsoOther = 0,
        NlsoManual = 1,
        NlsoWellKnown = 2,
        NlsoDhcp = 3,
        NlsoLinkLayerAddress = 4,
        NlsoRandom = 5,
        IpSuffixOriginUnchanged = 16,
    }
}
