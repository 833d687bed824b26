/*
 * Network cost kinds; Unknown is 0 and therefore the default.
 */
namespace MultiWan.Core;

public enum NetworkCostType
{
    Unknown,
    Unrestricted,
    FixedMetered,
    VariableMetered
}
