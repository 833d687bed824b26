using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using MultiWan.Core.Product;

namespace MultiWan.Windows;

/// <summary>
/// Windows TCP table provider. A failure to read it yields an incomplete snapshot.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsConnectionSnapshotProvider : IConnectionSnapshotProvider
{
    /// <summary>
    /// Capture the established TCP connections. If the table cannot be read,
    /// the snapshot is marked incomplete and holds no connections.
    /// </summary>
    public ConnectionSnapshot Capture()
    {
        try
        {
            // Only established connections count; listening and closing states are dropped. Each
            // observation keeps addresses only, so ports are not recorded.
            var connections = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections()
                .Where(connection => connection.State == TcpState.Established)
                .Select(connection => new ConnectionObservation(
                    connection.LocalEndPoint.Address.ToString(),
                    connection.RemoteEndPoint.Address.ToString()));
            // The query is deferred, so the table is read here inside the try; moving the
            // materialization out would let read failures escape the catch.
            return new ConnectionSnapshot(true, [.. connections]);
        }
        catch (Exception exception) when (
            exception is NetworkInformationException or SocketException
                or UnauthorizedAccessException)
        {
            // An empty list alone cannot tell "no connections" from "unreadable table"; the false
            // flag is what marks the difference.
            return new ConnectionSnapshot(false, []);
        }
    }
}
