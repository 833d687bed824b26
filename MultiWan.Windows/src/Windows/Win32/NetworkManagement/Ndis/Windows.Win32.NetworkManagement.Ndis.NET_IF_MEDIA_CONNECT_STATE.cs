namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>Whether an interface's medium is connected.</summary>
    internal enum NET_IF_MEDIA_CONNECT_STATE
    {
        MediaConnectStateUnknown = 0,
        MediaConnectStateConnected = 1,
        MediaConnectStateDisconnected = 2,
    }
}
