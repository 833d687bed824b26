namespace Windows.Win32.Networking.WinSock
{
    /// <summary>An IPv6 scope identifier: a zone index and a scope level packed in one value.</summary>
    internal partial struct SCOPE_ID
    {
#pragma warning disable CS0649 // Filled by native code.
        internal uint Value;
#pragma warning restore CS0649
    }
}
