/*
 * Interface kinds; Unknown is 0, so it is the default value.
 */
namespace MultiWan.Core;

public enum InterfaceClassification
{
    Unknown,
    PhysicalCandidate,
    Virtual,
    Tunnel,
    Loopback
}
