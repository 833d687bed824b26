namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>Whether an interface sends, receives or both.</summary>
    internal enum NET_IF_DIRECTION_TYPE
    {
        NET_IF_DIRECTION_SENDRECEIVE = 0,
        NET_IF_DIRECTION_SENDONLY = 1,
        NET_IF_DIRECTION_RECEIVEONLY = 2,
        NET_IF_DIRECTION_MAXIMUM = 3,
    }
}
