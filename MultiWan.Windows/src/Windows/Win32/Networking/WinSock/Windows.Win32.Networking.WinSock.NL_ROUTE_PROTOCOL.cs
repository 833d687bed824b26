/*
 * Route protocol numbers as carried in MIB_IPFORWARD_ROW2.Protocol; they start at 1, so a zeroed
 * row matches no member.
 */
namespace Windows.Win32.Networking.WinSock
{
    /// <summary>The routing mechanism through which a route was learned (nldef.h).</summary>
    internal enum NL_ROUTE_PROTOCOL
    {
        RouteProtocolOther = 1,
        /// <summary>
        /// Local marks routes the stack creates itself, such as interface routes.
        /// </summary>
        RouteProtocolLocal = 2,
        /// <summary>
        /// NetMgmt covers static routes set through management rather than learned from a protocol.
        /// </summary>
        RouteProtocolNetMgmt = 3,
        RouteProtocolIcmp = 4,
        RouteProtocolEgp = 5,
        RouteProtocolGgp = 6,
        RouteProtocolHello = 7,
        RouteProtocolRip = 8,
        RouteProtocolIsIs = 9,
        RouteProtocolEsIs = 10,
        RouteProtocolCisco = 11,
        RouteProtocolBbn = 12,
        RouteProtocolOspf = 13,
        RouteProtocolBgp = 14,
        RouteProtocolIdpr = 15,
        RouteProtocolEigrp = 16,
        RouteProtocolDvmrp = 17,
        RouteProtocolRpl = 18,
        RouteProtocolDhcp = 19,
    }
}
