/*
 * Four link health states; an unset value reads as Ready.
 */
namespace MultiWan.Core.Product;

public enum LinkHealthState { Ready, Degraded, Unavailable, CaptiveOrUnknown }
