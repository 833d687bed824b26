/*
 * Mirrors the native unicast address row field for field, so the callback pointer reads it
 * correctly only while field order and types stay unchanged.
 */
namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::Windows.Win32.Foundation;
    using global::Windows.Win32.NetworkManagement.Ndis;
    using global::Windows.Win32.Networking.WinSock;

    /// <summary>One unicast IP address of an interface, as passed to PUNICAST_IPADDRESS_CHANGE_CALLBACK.</summary>
    internal partial struct MIB_UNICASTIPADDRESS_ROW
    {
#pragma warning disable CS0649 // Filled by native code.
        /// <summary>
        /// si_family inside the union tells whether the IPv4 or IPv6 half holds the address.
        /// </summary>
        internal SOCKADDR_INET Address;

        internal NET_LUID_LH InterfaceLuid;

        internal uint InterfaceIndex;

        internal NL_PREFIX_ORIGIN PrefixOrigin;

        internal NL_SUFFIX_ORIGIN SuffixOrigin;

        internal uint ValidLifetime;

        internal uint PreferredLifetime;

        internal byte OnLinkPrefixLength;

        internal BOOLEAN SkipAsSource;

        internal NL_DAD_STATE DadState;

        /// <summary>
        /// Zone index and scope level packed into one value.
        /// </summary>
        internal SCOPE_ID ScopeId;

        internal long CreationTimeStamp;
#pragma warning restore CS0649
    }
}
