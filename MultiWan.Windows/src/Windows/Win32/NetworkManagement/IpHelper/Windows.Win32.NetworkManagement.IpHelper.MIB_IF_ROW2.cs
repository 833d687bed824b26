namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;
    using global::Windows.Win32.NetworkManagement.Ndis;
    
    /// <summary>
    /// Contains information for an entry in the interface table. This structure is filled when using the GetIfEntry2Ex, GetIfTable2, and GetIfTable2Ex functions.
    /// </summary>
    /// <remarks>
    /// <para>For information about using this structure, see Remarks for the GetIfEntry2Ex, GetIfTable2, and GetIfTable2Ex functions.</para>
    /// </remarks>
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal unsafe partial struct MIB_IF_ROW2
    {
        /// <summary>
        /// <para>The locally unique identifier (LUID) for the interface. For more information, see the Remarks section in this topic.</para>
        /// <para>Note  NET_LUID_LH is defined as a union. The creator of the interface row determines which union member to set and use. Consider using NET_LUID instead because it chooses the correct union member at compile time.</para>
        /// </summary>
        internal global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH InterfaceLuid;

        /// <summary>
        /// <para>The index for the interface. For more information, see the Remarks section in this topic.</para>
        /// </summary>
        internal uint InterfaceIndex;

        /// <summary>
        /// <para>The GUID for the interface.</para>
        /// </summary>
        internal Guid InterfaceGuid;

        /// <summary>
        /// <para>An alias for the interface. This is configured by the user and may be an empty string.</para>
        /// </summary>
        internal __char_257 Alias;

        /// <summary>
        /// <para>A text description for the interface. This is initialized by the manufacturer and can contain vendor information and firmware version.</para>
        /// </summary>
        internal __char_257 Description;

        /// <summary>
        /// <para>The length, in bytes, of the array pointed to by PhysicalAddress member.</para>
        /// </summary>
        internal uint PhysicalAddressLength;

        /// <summary>
        /// <para>For an Ethernet interface, this array is the current Media Access Control (MAC) address associated with an interface; the length is indicated by the PhysicalAddressLength member. For Ethernet interfaces, this address can be changed by a network administrator. For information about the maximum allowed length of a physical address, see the Remarks.</para>
        /// </summary>
        internal __byte_32 PhysicalAddress;

        /// <summary>
        /// <para>A permanent address associated with the interface; the length is indicated by the PhysicalAddressLength member. For example, an Ethernet adapter may be configured with one MAC address (physical address in the PhysicalAddress member), but the vendor assigned and hardware encoded address will be reported by PermanentPhysicalAddress.</para>
        /// </summary>
        internal __byte_32 PermanentPhysicalAddress;

        /// <summary>
        /// <para>The maximum transmission unit (MTU) size, in bytes, of the packets passing over this interface. Windows Vista and later and Windows XP with SP1: The Mtu member is no longer restricted to 32-bit values and can report on interfaces that support 64-bit transmission unit sizes.</para>
        /// </summary>
        internal uint Mtu;

        /// <summary>
        /// <para>The interface type (MIB_IF_TYPE_xxx constants (defined in the Ipifcons.h header file)) based on the physical type of the interface and the encapsulation method. For a list of the supported physical types and the MIB_IF_TYPE_xxx constants used to define them, see the Remarks.</para>
        /// </summary>
        internal uint Type;

        /// <summary>
        /// <para>The type of tunnel, if the entry is for a tunneling interface. This member will be TUNNEL_TYPE_NONE for nontunnel interfaces. For a list of the supported tunnel types and the TUNNEL_TYPE_XXX constants used to define them, see the Remarks.</para>
        /// </summary>
        internal TUNNEL_TYPE TunnelType;

        /// <summary>
        /// <para>The media type of the interface. When this value is IF_TYPE_TUNNEL, the NDIS_MEDIUM enumeration value NdisMediumWan is used for legacy applications that are not tunnel-aware. Tunnel-aware applications should use the TunnelType member to determine the kind of tunnel.</para>
        /// </summary>
        internal NDIS_MEDIUM MediaType;

        /// <summary>
        /// <para>The physical medium type of the interface.</para>
        /// </summary>
        internal NDIS_PHYSICAL_MEDIUM PhysicalMediumType;

        /// <summary>
        /// <para>The interface access type, which describes the ability to add and remove stacks. For information about the access types, see IF_ACCESS_TYPE.</para>
        /// </summary>
        internal NET_IF_ACCESS_TYPE AccessType;

        /// <summary>
        /// <para>The interface direction, such as send-only, receive-only, or send-receive. This is a constant defined in the IF_DIRECTION_TYPE enumeration type.</para>
        /// </summary>
        internal NET_IF_DIRECTION_TYPE DirectionType;

        internal MIB_IF_ROW2._InterfaceAndOperStatusFlags_e__Struct InterfaceAndOperStatusFlags;

        /// <summary>
        /// <para>The current operational state of the interface. This is a constant defined in the IF_OPER_STATUS enumeration.</para>
        /// </summary>
        internal IF_OPER_STATUS OperStatus;

        /// <summary>
        /// <para>The current administrative state of the interface. This is a constant defined in the IF_ADMIN_STATUS enumeration. If this is set to NET_IF_ADMIN_STATUS_DOWN then the interface is also not operational, and so the OperStatus member will be IfOperStatusDown.</para>
        /// </summary>
        internal NET_IF_ADMIN_STATUS AdminStatus;

        /// <summary>
        /// <para>The current media connect state of the interface. This is a constant defined in the NET_IF_MEDIA_CONNECT_STATE enumeration.</para>
        /// </summary>
        internal NET_IF_MEDIA_CONNECT_STATE MediaConnectState;

        /// <summary>
        /// <para>The NetworkGuid is a user-controllable property that identifies the network connection to a local interface. GUIDs for a connection are stable across restarts and even uninstall/install of the networking components. GUIDs can be used to roam a user's network preferences between different computers.</para>
        /// </summary>
        internal Guid NetworkGuid;

        /// <summary>
        /// <para>Identifies the connection type.  This is a constant from the NET_IF_CONNECTION_TYPE enumeration.</para>
        /// </summary>
        internal NET_IF_CONNECTION_TYPE ConnectionType;

        /// <summary>
        /// <para>The speed, in bits per second, of the interface's outbound, or transmit, communication link (also known as the transmit speed). If the link speed is unknown, this value will be set to the all ones bit pattern (for example, for an unsigned 64-bit value, it will be set to 0xFFFFFFFFFFFFFFFF).</para>
        /// </summary>
        internal ulong TransmitLinkSpeed;

        /// <summary>
        /// <para>The speed, in bits per second, of the interface's inbound, or receive, communication link (also known as the receive speed). If the link speed is unknown, this value will be set to the all ones bit pattern (for example, for an unsigned 64-bit value, it will be set to 0xFFFFFFFFFFFFFFFF).</para>
        /// </summary>
        internal ulong ReceiveLinkSpeed;

        /// <summary>
        /// <para>The size, in bytes, of the data portion of the incoming packets on the interface.</para>
        /// <para>Windows Vista and later:  The amount of data, in bytes, that the updated InOctets member reports is not restricted to 32-bit values and can report on interfaces that support 64-bit transmission sizes, such as Infiniband or the Advanced Switching Interface standard.</para>
        /// </summary>
        internal ulong InOctets;

        /// <summary>
        /// <para>The number of non-multicast packets delivered to a higher-layer protocol.</para>
        /// </summary>
        internal ulong InUcastPkts;

        /// <summary>
        /// <para>The number of multicast and broadcast packets delivered to a higher-layer protocol. Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the InBroadcastPackets value.</para>
        /// </summary>
        internal ulong InNUcastPkts;

        /// <summary>
        /// <para>The number of inbound packets discarded even though no errors had been detected to prevent their being deliverable to a higher-layer protocol. For example, a packet may be discarded to increase buffer space.</para>
        /// </summary>
        internal ulong InDiscards;

        /// <summary>
        /// <para>Deprecated. Not used. For incoming error counts, see the InDiscards member.</para>
        /// </summary>
        internal ulong InErrors;

        /// <summary>
        /// <para>The number of packets received that have unknown protocol and are discarded.</para>
        /// <para>Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the InUnknownProtos value.</para>
        /// </summary>
        internal ulong InUnknownProtos;

        /// <summary>
        /// <para>The number of octets received in unicast packets.</para>
        /// <para>Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the InBroadcastOctets value.</para>
        /// </summary>
        internal ulong InUcastOctets;

        /// <summary>
        /// <para>The number of octets received in multicast packets. Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the InBroadcastOctets value.</para>
        /// </summary>
        internal ulong InMulticastOctets;

        /// <summary>
        /// <para>The number of octets received in broadcast packets.</para>
        /// </summary>
        internal ulong InBroadcastOctets;

        /// <summary>
        /// <para>The size, in bytes, of the data portion of the outgoing packets from the interface.</para>
        /// <para>Windows Vista and later: The amount of data, in bytes, that the updated OutOctets counter reports is not restricted to 32-bit values and can report on interfaces that support 64-bit transmission sizes, such as Infiniband or the Advanced Switching Interface standard.</para>
        /// </summary>
        internal ulong OutOctets;

        /// <summary>
        /// <para>The number of packets that higher-level protocols requested be transmitted to a non-multicast address.</para>
        /// </summary>
        internal ulong OutUcastPkts;

        /// <summary>
        /// <para>The number of packets that higher-level protocols requested for transmission that are addressed to a multicast or broadcast address. Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the OutBroadcastPackets value.</para>
        /// </summary>
        internal ulong OutNUcastPkts;

        /// <summary>
        /// <para>The number of outbound packets that were chosen to be discarded even though no errors were detected to prevent their being transmitted. One possible reason for discarding such a packet is to free up buffer space.</para>
        /// </summary>
        internal ulong OutDiscards;

        /// <summary>
        /// <para>Deprecated. Not used. For outgoing error counts, see the OutDiscards member.</para>
        /// </summary>
        internal ulong OutErrors;

        /// <summary>
        /// <para>The number of octets transmitted in unicast packets.</para>
        /// <para>Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the OutBroadcastOctets value.</para>
        /// </summary>
        internal ulong OutUcastOctets;

        /// <summary>
        /// <para>The number of octets transmitted in multicast packets. Windows XP with SP3 and Windows Server 2003 R2 with SP3: This member now includes the OutBroadcastOctets value.</para>
        /// </summary>
        internal ulong OutMulticastOctets;

        /// <summary>
        /// <para>The number of octets transmitted in broadcast packets.</para>
        /// </summary>
        internal ulong OutBroadcastOctets;

        /// <summary>
        /// <para>The length, in packets, of the output packet queue.</para>
        /// <para>Windows Server 2008, Windows Vista, Windows Server 2003 and Windows XP: The maximum length of the output packet queue is 4294967295.</para>
        /// <para>Windows 7 and Windows Server 2008 R2:  The maximum length of the output packet queue is 18446744073709551615.</para>
        /// </summary>
        internal ulong OutQLen;

#pragma warning disable CS0169
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        internal partial struct _InterfaceAndOperStatusFlags_e__Struct
        {
            internal byte _bitfield;

            /// <summary>
            /// <para>It is TRUE if the interface is reported by the underlying operating system, and is observable by the Network Store Interface. If an interface is filtered, or not hardware, this will be FALSE.</para>
            /// </summary>
            internal bool HardwareInterface
            {
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 1) != 0;
                }
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 1) : (this._bitfield & ~1));
                }
            }

            /// <summary>
            /// <para>Will be TRUE if the interface is an NDIS hardware interface supporting a</para>
            /// <para>hardware packet filter.</para>
            /// </summary>
            internal bool FilterInterface
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 2) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 2) : (this._bitfield & ~2));
                }
            }

            /// <summary>
            /// <para>Will be TRUE if the interface reports a connector present state.</para>
            /// </summary>
            internal bool ConnectorPresent
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 4) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 4) : (this._bitfield & ~4));
                }
            }

            /// <summary>
            /// <para>The authentication succeeded. If authentication is not required, this member should is equal to 0.</para>
            /// <para>Starting with Windows 8: The authentication failed or has not been completed and you should not allow traffic to pass through this interface.</para>
            /// </summary>
            internal bool NotAuthenticated
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 8) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 8) : (this._bitfield & ~8));
                }
            }

            /// <summary>
            /// <para>The interface is not connected to the media. If connected, this member should is equal to 0.</para>
            /// <para>Starting with Windows 8: The interface is connected to the media, but can not pass traffic due to additional requirements. Additional requirements could be network isolation, an unavailable resource, or the interface can not support the requested operation.</para>
            /// </summary>
            internal bool NotMediaConnected
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 16) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 16) : (this._bitfield & ~16));
                }
            }

            /// <summary>
            /// <para>The interface is paused. If paused, this member should is equal to TRUE. Otherwise it is FALSE.</para>
            /// </summary>
            internal bool Paused
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 32) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 32) : (this._bitfield & ~32));
                }
            }

            /// <summary>
            /// <para>The interface detected low power from the power source, such as a desktop with a power cord unplugged. If low power is detected, this member should is equal to TRUE. Otherwise it is FALSE.</para>
            /// </summary>
            internal bool LowPower
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 64) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 64) : (this._bitfield & ~64));
                }
            }

            /// <summary>
            /// <para>The interface is an endpoint interface without a column representation.</para>
            /// </summary>
            internal bool EndPointInterface
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    return (this._bitfield & 128) != 0;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    this._bitfield = (byte)(value ? (this._bitfield | 128) : (this._bitfield & ~128));
                }
            }
        }

#pragma warning restore CS0169
    }
}
