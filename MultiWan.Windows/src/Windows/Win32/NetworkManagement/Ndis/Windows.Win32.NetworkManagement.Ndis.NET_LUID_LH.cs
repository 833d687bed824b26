namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>
    /// Represents a network interface locally-unique identifier (LUID) in the network stack.  A union of NetLuid.Info and
    /// Value to read raw LUID values as well as interface properties.
    /// Defined in netioapi.h as NET_LUID_LH
    /// </summary>
    /// <remarks>In Ndis.h this is defined as NDIS_LUID_LH
    /// <para>
    /// To retrieve additional information about a network interface such
    /// as its alias, index, or GUID, use the ConvertInterfaceLuidToAlias,
    /// ConvertInterfaceLuidToIndex or ConvertInterfaceLuidToGuid functions.  To
    /// obtain information about the interface link (such as operational state
    /// and bandwidth), use either GetIfEntry2 or GetIfTable2 (recommended, as they
    /// work across all interface types).
    /// </para>Note  NET_LUID is defined as a union. Creators of a NET_LUID struct determine which union member (Value or Info.Reserved) to set and use.
    /// </remarks>
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal unsafe partial struct NET_LUID_LH
    {
        /// <summary>
        /// Represents the properties of this LUID instance
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        internal NET_LUID_LH._Info_e__Struct Info;

        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        internal ulong Value;

#pragma warning disable CS0169
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        internal unsafe partial struct _Info_e__Struct
        {
            internal ulong _bitfield;

            /// <summary>
            /// Reserved for internal use, NET_LUID.Reserved, value should always be 0
            /// </summary>
            internal uint Reserved
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (uint)(_bitfield & 16777215UL);
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    _bitfield = (ulong)((_bitfield & ~16777215UL) | (value & 16777215u));
                }
            }

            /// <summary>
            /// A value that uniquely identifies a network interface.
            /// Used to retrieve the alias, index (ConvertInterfaceLuidToIndex),
            /// or GUID (ConvertInterfaceLuidToGuid) for the interface.
            /// </summary>
            internal uint NetLuidIndex
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (uint)((_bitfield >> 24) & 16777215UL);
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    _bitfield = (ulong)((_bitfield & ~(16777215UL << 24)) | ((ulong)(value & 16777215u) << 24));
                }
            }

            /// <summary>
            /// The network interface type (NET_IFTYPE)
            /// </summary>
            internal ushort IfType
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (ushort)((_bitfield >> 48) & 65535UL);
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    _bitfield = (ulong)((_bitfield & ~(65535UL << 48)) | ((ulong)(value & 65535) << 48));
                }
            }
        }

#pragma warning restore CS0169
    }
}
