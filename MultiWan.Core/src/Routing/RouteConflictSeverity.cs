/*
 * Conflict severities numbered 0 to 2, with Information lowest.
 */
namespace MultiWan.Core.Routing;

public enum RouteConflictSeverity
{
    Information,
    Warning,
    Critical
}
