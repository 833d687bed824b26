/*
 * Five activity states; Inactive is 0, the default value.
 */
namespace MultiWan.Core.Routing;

public enum MultiWanActivityState { Inactive, Active, Degraded, RecoveryRequired, Conflict }
