/*
 * IP family whose values 4 and 6 match the version numbers.
 */
namespace MultiWan.Core;

public enum AddressFamily
{
    IPv4 = 4,
    IPv6 = 6
}
