namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>The administrative status of an interface.</summary>
    internal enum NET_IF_ADMIN_STATUS
    {
        NET_IF_ADMIN_STATUS_UP = 1,
        NET_IF_ADMIN_STATUS_DOWN = 2,
        NET_IF_ADMIN_STATUS_TESTING = 3,
    }
}
