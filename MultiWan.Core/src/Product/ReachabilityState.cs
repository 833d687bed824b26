/*
 * Reachability results; NotChecked is 0, so unset values read as NotChecked.
 */
namespace MultiWan.Core.Product;

public enum ReachabilityState { NotChecked, Reachable, Unreachable, CaptiveOrUnknown }
