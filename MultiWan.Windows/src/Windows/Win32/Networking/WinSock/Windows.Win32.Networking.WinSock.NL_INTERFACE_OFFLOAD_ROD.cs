namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Offload capabilities of an interface, one bit each (nldef.h).</summary>
    internal partial struct NL_INTERFACE_OFFLOAD_ROD
    {
        internal byte _bitfield;
    }
}
