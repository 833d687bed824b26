/*
 * Describes a network interface as an immutable record and models IP prefixes in canonical form.
 * NetworkLink bundles an interface's identifiers, addresses, gateways, metrics and status, and
 * derives a string Identity from them. NetworkPrefix is built either directly or from
 * "address/length" text through Parse, and both paths end in the constructor. The constructor
 * checks the family and length and zeroes the host bits, so the same network written with
 * different host bits yields equal records.
 */
using System.Globalization;

namespace MultiWan.Core;

public sealed record NetworkLink(
    Guid InterfaceGuid,
    ulong Luid,
    uint InterfaceIndex,
    string FriendlyName,
    string Description,
    string InterfaceType,
    string OperationalStatus,
    bool? IsPhysical,
    LinkCapability Capabilities,
    IReadOnlyList<NetworkAddress> Addresses,
    IReadOnlyList<NetworkGateway> Gateways,
    IReadOnlyList<string> DnsServers,
    uint? Ipv4Metric,
    uint? Ipv6Metric,
    uint Mtu,
    ulong? TransmitLinkSpeedBitsPerSecond,
    ulong? ReceiveLinkSpeedBitsPerSecond,
    InterfaceTrafficCounters? TrafficCounters = null,
    InterfaceClassification Classification = InterfaceClassification.Unknown,
    string DnsSuffix = "",
    NetworkCostType NetworkCost = NetworkCostType.Unknown,
    bool IsRoaming = false)
{
    /// <summary>
    /// Uses the GUID in hyphenated form when one is set; otherwise falls back to a key built from
    /// the LUID and the interface index.
    /// </summary>
    public string Identity => InterfaceGuid != Guid.Empty
        ? InterfaceGuid.ToString("D")
        : $"luid:{Luid}:index:{InterfaceIndex}";
}

public sealed record NetworkPrefix
{
    public NetworkPrefix(AddressFamily family, string address, byte prefixLength)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        var parsed = System.Net.IPAddress.Parse(address);

        if (parsed.FromIPAddress() != family)
        {
            throw new ArgumentException(
                "The declared address family does not match the prefix address.",
                nameof(family));
        }

        if (prefixLength > family.MaximumPrefixLength())
        {
            throw new ArgumentOutOfRangeException(nameof(prefixLength));
        }

        Family = family;
        PrefixLength = prefixLength;
        Address = ApplyMask(parsed, prefixLength).ToString();
    }

    public AddressFamily Family { get; }
    public string Address { get; }
    public byte PrefixLength { get; }

    public static NetworkPrefix Parse(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var parts = value.Split('/', StringSplitOptions.TrimEntries);
        // NumberStyles.None rejects signs and whitespace in the length, and TrimEntries has
        // already removed spaces around each part.
        if (parts.Length != 2 ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
        {
            throw new FormatException($"'{value}' is not an IP prefix in address/length form.");
        }

        var address = System.Net.IPAddress.Parse(parts[0]);
        var family = address.FromIPAddress();

        if (length < 0 || length > family.MaximumPrefixLength())
        {
            throw new FormatException($"Prefix length {length} is invalid for {family}.");
        }

        return new NetworkPrefix(family, address.ToString(), checked((byte)length));
    }

    public override string ToString() => $"{Address}/{PrefixLength}";

    private static System.Net.IPAddress ApplyMask(
        System.Net.IPAddress address,
        int prefixLength)
    {
        var bytes = address.GetAddressBytes();
        var wholeBytes = prefixLength / 8;
        var remainingBits = prefixLength % 8;

        if (remainingBits != 0)
        {
            bytes[wholeBytes] &= (byte)(byte.MaxValue << (8 - remainingBits));
            wholeBytes++;
        }

        // At full width, for example /32 for IPv4, wholeBytes equals the array length, so nothing
        // is cleared.
        Array.Clear(bytes, wholeBytes, bytes.Length - wholeBytes);
        return new System.Net.IPAddress(bytes);
    }
}
