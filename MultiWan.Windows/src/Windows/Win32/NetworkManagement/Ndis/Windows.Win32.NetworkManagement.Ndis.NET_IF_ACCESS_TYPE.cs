/*
 * Values start at 1; MAXIMUM only bounds the range and names no access type.
 */
namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>The access type of an interface.</summary>
    internal enum NET_IF_ACCESS_TYPE
    {
        NET_IF_ACCESS_LOOPBACK = 1,
        NET_IF_ACCESS_BROADCAST = 2,
        NET_IF_ACCESS_POINT_TO_POINT = 3,
        NET_IF_ACCESS_POINT_TO_MULTI_POINT = 4,
        NET_IF_ACCESS_MAXIMUM = 5,
    }
}
