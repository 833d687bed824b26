namespace Windows.Win32.Networking.WinSock
{
    /// <summary>How a route was created (nldef.h).</summary>
    internal enum NL_ROUTE_ORIGIN
    {
        /// <summary>Added by a user or program.</summary>
        NlroManual = 0,

        /// <summary>A well-known route.</summary>
        NlroWellKnown = 1,

        /// <summary>Learned through DHCP.</summary>
        NlroDHCP = 2,

        /// <summary>Learned from a router advertisement.</summary>
        NlroRouterAdvertisement = 3,

        /// <summary>A 6to4 route.</summary>
        Nlro6to4 = 4,
    }
}
