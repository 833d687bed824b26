namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Link-local address behavior of an interface (nldef.h).</summary>
    internal enum NL_LINK_LOCAL_ADDRESS_BEHAVIOR
    {
        LinkLocalAlwaysOff = 0,
        LinkLocalDelayed = 1,
        LinkLocalAlwaysOn = 2,
        LinkLocalUnchanged = -1,
    }
}
