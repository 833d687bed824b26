namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::System.Runtime.InteropServices;

    /// <summary>Called by NotifyUnicastIpAddressChange registrations when a unicast address is added, deleted or changed.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal unsafe delegate void PUNICAST_IPADDRESS_CHANGE_CALLBACK(void* CallerContext, MIB_UNICASTIPADDRESS_ROW* Row, MIB_NOTIFICATION_TYPE NotificationType);
}
