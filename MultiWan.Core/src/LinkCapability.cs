/*
 * Bit flags for what a link offers; they combine, so IPv4 | IPv4Gateway equals 5.
 */
namespace MultiWan.Core;

[Flags]
public enum LinkCapability
{
    None = 0,
    IPv4 = 1 << 0,
    IPv6 = 1 << 1,
    IPv4Gateway = 1 << 2,
    IPv6Gateway = 1 << 3,
    Dns = 1 << 4,
    HardwareInterface = 1 << 5,
    VirtualOrTunnel = 1 << 6,
    Operational = 1 << 7
}
