/*
 * Adds and removes IPv4 routes in the Windows forwarding table through IP Helper, running the
 * native calls synchronously and returning completed tasks. Both entry points reject null input,
 * an already-cancelled token and non-IPv4 routes before touching the table. Deletion also demands
 * a non-empty transaction ID and ownership evidence stronger than create intent. It then re-reads
 * the live route by interface, prefix and next hop, and refuses to delete unless the metric and
 * any recorded protocol and origin still match. Native error codes are turned into failure results
 * carrying the Win32 message.
 */
using MultiWan.Core.Routing;
using MultiWan.Windows.Native;
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using WindowsIpHelper = global::Windows.Win32.NetworkManagement.IpHelper;
using WindowsPInvoke = global::Windows.Win32.PInvoke;
using WindowsFoundation = global::Windows.Win32.Foundation;

namespace MultiWan.Windows;

/// <summary>Windows-only, IPv4, ownership-bound route mutator with fail-closed delete.</summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsRouteWriter : IRouteMutationExecutor
{
    /// <summary>
    /// Cancellation is checked only once, before the native call, which itself cannot be
    /// interrupted.
    /// </summary>
    public Task<RouteWriteResult> CreateAsync(PlannedRoute route, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(route);
        cancellationToken.ThrowIfCancellationRequested();
        if (route.AddressFamily != MultiWan.Core.AddressFamily.IPv4)
        {
            return Task.FromResult(RouteWriteResult.Failure(
                "WindowsRouteWriter supports IPv4 mutation only."));
        }

        return Task.FromResult(Create(route));
    }

    public Task<RouteWriteResult> DeleteAsync(RouteOwnershipRecord ownership, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ownership);
        cancellationToken.ThrowIfCancellationRequested();
        // Checks run in this order, so an IPv6 record with an empty ID reports the transaction-ID
        // message.
        if (ownership.TransactionId == Guid.Empty)
        {
            return Task.FromResult(RouteWriteResult.Failure(
                "Deletion requires a non-empty ownership transaction ID."));
        }

        if (ownership.AddressFamily != MultiWan.Core.AddressFamily.IPv4)
        {
            return Task.FromResult(RouteWriteResult.Failure(
                "WindowsRouteWriter supports IPv4 mutation only."));
        }

        // Only CreateIntent is refused here; every other evidence value proceeds to revalidation.
        if (ownership.Evidence == RouteOwnershipEvidence.CreateIntent)
        {
            return Task.FromResult(RouteWriteResult.Failure(
                "Deletion is forbidden without durable Create API success evidence."));
        }

        return Task.FromResult(DeleteVerified(ownership));
    }

    private static RouteWriteResult Create(PlannedRoute route)
    {
        // InitializeIpForwardEntry sets the row's remaining fields to the API defaults, so only
        // the fields assigned below come from the planned route.
        WindowsIpHelper.MIB_IPFORWARD_ROW2 row = default;
        unsafe
        {
            WindowsPInvoke.InitializeIpForwardEntry(&row);
        }

        row.InterfaceLuid.Value = route.InterfaceLuid;
        row.InterfaceIndex = route.InterfaceIndex;
        // IPAddress.Parse throws FormatException on invalid text, which escapes as an exception
        // rather than a failure result.
        row.DestinationPrefix.Prefix = NativeNetworkReader.CreateSockaddr(IPAddress.Parse(route.DestinationPrefix.Address));
        row.DestinationPrefix.PrefixLength = route.DestinationPrefix.PrefixLength;
        row.NextHop = NativeNetworkReader.CreateSockaddr(IPAddress.Parse(route.NextHop.Address));
        row.Metric = route.RouteMetric;

        WindowsFoundation.WIN32_ERROR result;
        unsafe
        {
            result = WindowsPInvoke.CreateIpForwardEntry2(&row);
        }

        return result == WindowsFoundation.WIN32_ERROR.NO_ERROR
            ? RouteWriteResult.Success
            : NativeFailure("CreateIpForwardEntry2", result);
    }

    private static RouteWriteResult DeleteVerified(RouteOwnershipRecord ownership)
    {
        // Only the key fields are set: LUID, index, prefix and next hop. GetIpForwardEntry2 then
        // fills the rest of the row from the live route.
        WindowsIpHelper.MIB_IPFORWARD_ROW2 lookupRow = default;
        unsafe
        {
            WindowsPInvoke.InitializeIpForwardEntry(&lookupRow);
        }

        lookupRow.InterfaceLuid.Value = ownership.InterfaceLuid;
        lookupRow.InterfaceIndex = ownership.InterfaceIndex;
        lookupRow.DestinationPrefix.Prefix = NativeNetworkReader.CreateSockaddr(IPAddress.Parse(ownership.DestinationPrefix.Address));
        lookupRow.DestinationPrefix.PrefixLength = ownership.DestinationPrefix.PrefixLength;
        lookupRow.NextHop = NativeNetworkReader.CreateSockaddr(IPAddress.Parse(ownership.NextHop.Address));

        WindowsFoundation.WIN32_ERROR lookup;
        unsafe
        {
            lookup = WindowsPInvoke.GetIpForwardEntry2(&lookupRow);
        }

        if (lookup != WindowsFoundation.WIN32_ERROR.NO_ERROR)
            return NativeFailure("GetIpForwardEntry2", lookup);

        // && binds tighter than ||, so a null ObservedProtocol or ObservedOrigin skips that
        // comparison. Non-null values must equal the native enum's ToString text exactly,
        // including case.
        if (lookupRow.Metric != ownership.RouteMetric
            || ownership.ObservedProtocol is not null
                && !string.Equals(lookupRow.Protocol.ToString(), ownership.ObservedProtocol, StringComparison.Ordinal)
            || ownership.ObservedOrigin is not null
                && !string.Equals(lookupRow.Origin.ToString(), ownership.ObservedOrigin, StringComparison.Ordinal))
        {
            return RouteWriteResult.Failure(
                "Route attributes changed during delete revalidation; deletion was refused.");
        }

        WindowsFoundation.WIN32_ERROR result;
        unsafe
        {
            // The row just filled by the lookup is passed to the delete, so it removes the route
            // that was revalidated.
            result = WindowsPInvoke.DeleteIpForwardEntry2(&lookupRow);
        }

        return result == WindowsFoundation.WIN32_ERROR.NO_ERROR
            ? RouteWriteResult.Success
            : NativeFailure("DeleteIpForwardEntry2", result);
    }

    private static RouteWriteResult NativeFailure(string operation, WindowsFoundation.WIN32_ERROR error)
    {
        // WIN32_ERROR is unsigned. The checked cast throws OverflowException for codes above
        // int.MaxValue, while the message shows the code as unsigned.
        var win32 = new Win32Exception(checked((int)error));
        return RouteWriteResult.Failure($"{operation} failed with Win32 error {(uint)error}: {win32.Message}");
    }
}
