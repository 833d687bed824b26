/*
 * Holds fixed user-facing text, here a notice that existing connections may keep their previous
 * path.
 */
namespace MultiWan.Core.Routing;

public static class MultiWanUserMessages
{
    public const string ExistingConnectionsNotice = "New connections can use the new routing policy. Existing connections may remain on their previous path until reconnected.";
}
