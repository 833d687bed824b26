/*
 * Finds the route Windows would use to reach a destination address. It reads the best route
 * natively, then matches that route's interface index against the interface list to get an alias.
 * Both results are packed into a BestRouteResult.
 */
using System.Net;
using System.Runtime.Versioning;
using MultiWan.Core;
using MultiWan.Core.Abstractions;
using MultiWan.Windows.Native;

namespace MultiWan.Windows;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsBestRouteResolver : IBestRouteResolver
{
    public BestRouteResult Resolve(IPAddress destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        var nativeRoute = NativeNetworkReader.ReadBestRoute(destination);
        // The interface list is read again on every call. When no interface has the route's index,
        // the alias falls back to "Unknown" instead of throwing.
        var interfaceAlias = NativeNetworkReader.ReadInterfaces()
            .FirstOrDefault(networkInterface => networkInterface.InterfaceIndex ==
                nativeRoute.InterfaceIndex)
            ?.Alias ?? "Unknown";

        return new BestRouteResult(
            destination.ToString(),
            destination.FromIPAddress(),
            interfaceAlias,
            nativeRoute.InterfaceLuid,
            nativeRoute.InterfaceIndex,
            nativeRoute.NextHop.ToString(),
            nativeRoute.Prefix,
            nativeRoute.Metric,
            nativeRoute.BestSourceAddress.ToString());
    }
}
