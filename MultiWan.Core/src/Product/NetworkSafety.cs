/*
 * Safety findings with severities, collected into a result that counts as blocked when any finding
 * is Critical.
 */
namespace MultiWan.Core.Product;

public sealed record NetworkSafetyFinding(
    string Code,
    SafetySeverity Severity,
    string Message,
    string? InterfaceIdentity = null);

public sealed record NetworkSafetyResult(
    Ipv6ProductStatus Ipv6Status,
    bool VpnOrTunnelBlocked,
    string DnsStatus,
    IReadOnlyList<NetworkSafetyFinding> Findings)
{
    /// <summary>
    /// An empty findings list is not blocked.
    /// </summary>
    public bool IsBlocked =>
        Findings.Any(static finding => finding.Severity == SafetySeverity.Critical);
}
