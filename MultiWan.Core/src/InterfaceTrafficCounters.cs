namespace MultiWan.Core;

/// <summary>
/// A cumulative read of an interface's operating-system counters.
/// </summary>
/// <param name="BytesReceived">The total number of bytes received.</param>
/// <param name="BytesSent">The total number of bytes transmitted.</param>
/// <param name="PacketsReceived">The total number of packets received.</param>
/// <param name="PacketsSent">The total number of packets transmitted.</param>
/// <param name="ReceiveErrors">The receive errors the operating system has recorded.</param>
/// <param name="TransmitErrors">The transmit errors the operating system has recorded.</param>
/// <param name="ReceiveDiscards">The receive discards the operating system has recorded.</param>
/// <param name="TransmitDiscards">The transmit discards the operating system has recorded.</param>
public sealed record InterfaceTrafficCounters(
    ulong BytesReceived,
    ulong BytesSent,
    ulong PacketsReceived,
    ulong PacketsSent,
    ulong ReceiveErrors,
    ulong TransmitErrors,
    ulong ReceiveDiscards,
    ulong TransmitDiscards);
