namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>The medium type of an interface (the members this project uses).</summary>
    internal enum NDIS_MEDIUM
    {
        NdisMedium802_3 = 0,
        NdisMediumWan = 3,
        NdisMediumLoopback = 17,
        NdisMediumIP = 19,
    }
}
