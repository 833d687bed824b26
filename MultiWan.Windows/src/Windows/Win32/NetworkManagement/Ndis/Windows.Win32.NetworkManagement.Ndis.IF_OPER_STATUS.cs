namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>The operational status of an interface (RFC 2863 ifOperStatus).</summary>
    internal enum IF_OPER_STATUS
    {
        IfOperStatusUp = 1,
        IfOperStatusDown = 2,
        IfOperStatusTesting = 3,
        IfOperStatusUnknown = 4,
        IfOperStatusDormant = 5,
        IfOperStatusNotPresent = 6,
        IfOperStatusLowerLayerDown = 7,
    }
}
