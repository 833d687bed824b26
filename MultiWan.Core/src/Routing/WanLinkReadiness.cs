/*
 * Three readiness values; Ready is 0, so an unset value reads as Ready.
 */
namespace MultiWan.Core.Routing;

public enum WanLinkReadiness
{
    Ready,
    Unknown,
    NotReady
}
