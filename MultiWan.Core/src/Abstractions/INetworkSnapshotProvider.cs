/*
 * Captures the network state as one NetworkSnapshot on each request.
 */
namespace MultiWan.Core.Abstractions;

public interface INetworkSnapshotProvider
{
    NetworkSnapshot Capture();
}
