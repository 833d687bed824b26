namespace Windows.Win32.NetworkManagement.IpHelper
{
    /// <summary>The route table returned by GetIpForwardTable2; free it with FreeMibTable.</summary>
    internal partial struct MIB_IPFORWARD_TABLE2
    {
        /// <summary>The number of rows in Table.</summary>
        internal uint NumEntries;

        /// <summary>The rows, NumEntries of them.</summary>
        internal global::Windows.Win32.VariableLengthInlineArray<MIB_IPFORWARD_ROW2> Table;
    }
}
