/*
 * Turns raw TCP-table values into managed types and Win32 error codes into exceptions.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using MultiWan.Core;

namespace MultiWan.Windows;

[SupportedOSPlatform("windows10.0.17763.0")]
public static class WindowsTcpConnectionReader
{
    /// <summary>
    /// Bytes are taken in memory order, so a network-order value keeps its octet order.
    /// </summary>
    private static unsafe IPAddress ReadIpv4(uint address) => new(new Span<byte>(&address, sizeof(uint)));

    /// <summary>
    /// Only the low 16 bits hold the port, and they are swapped to host order. For example, a
    /// stored 0x5000 becomes port 80 on a little-endian machine.
    /// </summary>
    private static ushort ReadPort(uint port) => unchecked((ushort)IPAddress.NetworkToHostOrder((short)port));

    private static void ThrowIfError(uint error)
    {
        if (error != 0u)
        {
            throw new Win32Exception(checked((int)error), $"GetExtendedTcpTable failed with Win32 error {error}.");
        }
    }
}
