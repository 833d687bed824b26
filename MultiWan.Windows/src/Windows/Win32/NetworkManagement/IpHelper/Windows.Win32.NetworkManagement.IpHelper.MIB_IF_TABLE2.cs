namespace Windows.Win32.NetworkManagement.IpHelper
{
    /// <summary>The interface table returned by GetIfTable2; free it with FreeMibTable.</summary>
    internal partial struct MIB_IF_TABLE2
    {
        /// <summary>The number of rows in Table.</summary>
        internal uint NumEntries;

        /// <summary>The rows, NumEntries of them.</summary>
        internal global::Windows.Win32.VariableLengthInlineArray<MIB_IF_ROW2> Table;
    }
}
