namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>The physical medium type of an interface (the members this project uses).</summary>
    internal enum NDIS_PHYSICAL_MEDIUM
    {
        NdisPhysicalMediumUnspecified = 0,
        NdisPhysicalMediumNative802_11 = 9,
        NdisPhysicalMedium802_3 = 14,
    }
}
