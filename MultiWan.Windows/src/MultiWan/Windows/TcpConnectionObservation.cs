/*
 * Holds the local and remote endpoints of one observed TCP connection.
 */
using System.Net;
using MultiWan.Core;

namespace MultiWan.Windows;

public sealed record TcpConnectionObservation(
    IPAddress LocalAddress,
    ushort LocalPort,
    IPAddress RemoteAddress,
    ushort RemotePort);
