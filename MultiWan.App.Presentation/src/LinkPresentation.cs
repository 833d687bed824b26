/*
 * Immutable display model for one network link, with values already formatted as text; optional
 * diagnostics fall back to "—" or "Unknown"/"NotChecked" when not supplied.
 */
namespace MultiWan.App.Presentation;

public sealed record LinkPresentation(
    string Identity,
    string Name,
    string Health,
    string Ipv4,
    string Gateway,
    string ReceiveRate,
    string TransmitRate,
    string Reason,
    bool IsUsable,
    bool IsSelected,
    int Weight,
    string Ipv6 = "—",
    string Dns = "—",
    string NetworkCost = "Unknown",
    string Reachability = "NotChecked",
    string Latency = "—",
    string Loss = "—",
    string LastReachabilitySuccess = "—");
