/*
 * Eleven IPv4 scope labels; GlobalUnicast is 0 and the default.
 */
namespace MultiWan.Core.Routing;

public enum Ipv4AddressScope { GlobalUnicast, UnspecifiedOrCurrentNetwork, Private, SharedAddressSpace, Loopback, LinkLocal, ProtocolAssignment, Documentation, Benchmarking, Multicast, Reserved }
