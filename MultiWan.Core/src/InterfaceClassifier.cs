/*
 * Sorts a link by case-insensitive substring tokens in its interface-type text, then uses that
 * class to decide whether the link matters to the default monitor. The checks run in a fixed
 * order, so loopback beats tunnel and both beat the physical flag.
 */
namespace MultiWan.Core;

public static class InterfaceClassifier
{
    public static InterfaceClassification Classify(NetworkLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // The trailing semicolon stops longer codes from matching; for example, "IANA-240;" does
        // not contain "IANA-24;".
        if (ContainsType(link.InterfaceType, "Loopback") || ContainsType(link.InterfaceType, "IANA-24;"))
        {
            return InterfaceClassification.Loopback;
        }

        // A tunnel= token counts only when its value is not one of the listed none or unknown
        // spellings.
        bool isTunnel =
            ContainsType(link.InterfaceType, "tunnel=") &&
            !ContainsType(link.InterfaceType, "tunnel=TunnelTypeNone") &&
            !ContainsType(link.InterfaceType, "tunnel=TUNNEL_TYPE_NONE") &&
            !ContainsType(link.InterfaceType, "tunnel=Unknown") &&
            !ContainsType(link.InterfaceType, "tunnel=TUNNEL_TYPE_UNKNOWN");
        if (link.InterfaceType.StartsWith("Tunnel ", StringComparison.OrdinalIgnoreCase)
            || ContainsType(link.InterfaceType, "IANA-131")
            || isTunnel)
        {
            return InterfaceClassification.Tunnel;
        }

        // A null IsPhysical yields Unknown.
        return link.IsPhysical switch
        {
            true => InterfaceClassification.PhysicalCandidate,
            false => InterfaceClassification.Virtual,
            null => InterfaceClassification.Unknown,
        };
    }

    public static bool IsRelevantForDefaultMonitor(NetworkLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // A Classification still at its default value is recomputed here rather than used as
        // stored.
        InterfaceClassification classification =
            link.Classification == default ? Classify(link) : link.Classification;

        // Tunnels and virtual links still qualify if they are operational and carry any address or
        // gateway flag.
        return link.Capabilities.HasFlag(LinkCapability.Operational)
            && classification != InterfaceClassification.Loopback
            && (link.Capabilities.HasFlag(LinkCapability.IPv4Gateway)
                || link.Capabilities.HasFlag(LinkCapability.IPv6Gateway)
                || link.Capabilities.HasFlag(LinkCapability.IPv4)
                || link.Capabilities.HasFlag(LinkCapability.IPv6));
    }

    private static bool ContainsType(string value, string token)
        => value.Contains(token, StringComparison.OrdinalIgnoreCase);
}
