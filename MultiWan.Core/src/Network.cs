using System.Net;

namespace MultiWan.Core;

/// <summary>
/// A configured interface address together with its prefix length.
/// </summary>
public sealed record NetworkAddress
{
    /// <summary>
    /// Creates an address from text, verifying that it parses, that its family agrees with the
    /// remaining arguments, and that the prefix length fits that family.
    /// </summary>
    public NetworkAddress(AddressFamily family, string address, byte prefixLength)
    {
        // Null, empty or blank text is rejected here with an argument exception, before parsing
        // could report a format error instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        if (!IPAddress.TryParse(address, out var parsed))
        {
            throw new FormatException($"'{address}' is not a valid IP address.");
        }
        if (parsed.FromIPAddress() != family)
        {
            throw new ArgumentException("The declared address family does not match the address.", nameof(family));
        }
        // Zero is accepted, and the limit depends on the declared family, so the family check must
        // come first.
        if (prefixLength > family.MaximumPrefixLength())
        {
            throw new ArgumentOutOfRangeException(nameof(prefixLength));
        }

        Family = family;
        // Stores the canonical text rather than the caller's, so two spellings of one address give
        // equal records and print the same way.
        Address = parsed.ToString();
        PrefixLength = prefixLength;
    }

    /// <summary>Gets the address family, which fixes the meaning of the prefix length.</summary>
    public AddressFamily Family { get; }

    /// <summary>Gets the address without any prefix length.</summary>
    public string Address { get; }

    /// <summary>Gets the length of the network prefix, in bits.</summary>
    public byte PrefixLength { get; }

    /// <summary>
    /// Parses an address given separately from its prefix length, deriving the family from the
    /// address itself.
    /// </summary>
    public static NetworkAddress Parse(string address, int prefixLength)
    {
        // Only rejects values that cannot fit in a byte; the constructor then checks the family's
        // own limit. For example, 200 passes here, but the constructor still rejects it.
        if (prefixLength is < 0 or > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(prefixLength));
        }
        var parsed = IPAddress.Parse(address);
        // The range check above guarantees this cast cannot overflow. The canonical text parses
        // back to the same address and family, so the constructor's own checks pass.
        return new NetworkAddress(parsed.FromIPAddress(), parsed.ToString(), checked((byte)prefixLength));
    }

    /// <inheritdoc />
    public override string ToString() => $"{Address}/{PrefixLength}";
}

/// <summary>
/// The gateway an interface routes through.
/// </summary>
public sealed record NetworkGateway
{
    /// <summary>
    /// Creates a gateway from text, verifying that it parses and that its family agrees with it.
    /// </summary>
    public NetworkGateway(AddressFamily family, string address)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        // Unparsable text throws a FormatException from the parser itself.
        var parsed = IPAddress.Parse(address);
        if (parsed.FromIPAddress() != family)
        {
            throw new ArgumentException("The declared address family does not match the gateway address.", nameof(family));
        }

        Family = family;
        Address = parsed.ToString();
    }

    /// <summary>Gets the gateway's address family.</summary>
    public AddressFamily Family { get; }

    /// <summary>Gets the gateway's address as text.</summary>
    public string Address { get; }

    /// <summary>Creates a gateway from an already parsed address.</summary>
    public static NetworkGateway FromIPAddress(IPAddress address) =>
        new(address.FromIPAddress(), address.ToString());

    /// <inheritdoc />
    public override string ToString() => Address;
}
