/*
 * Eight IPv6 scope labels; Global is 0 and therefore the default.
 */
namespace MultiWan.Core.Product;

public enum Ipv6AddressScope { Global, Unspecified, Loopback, LinkLocal, UniqueLocal, Multicast, Documentation, Special }
