/*
 * Values start at 1; MAXIMUM ends the range and is not a connection type.
 */
namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>How an interface's connection is established.</summary>
    internal enum NET_IF_CONNECTION_TYPE
    {
        NET_IF_CONNECTION_DEDICATED = 1,
        NET_IF_CONNECTION_PASSIVE = 2,
        NET_IF_CONNECTION_DEMAND = 3,
        NET_IF_CONNECTION_MAXIMUM = 4,
    }
}
