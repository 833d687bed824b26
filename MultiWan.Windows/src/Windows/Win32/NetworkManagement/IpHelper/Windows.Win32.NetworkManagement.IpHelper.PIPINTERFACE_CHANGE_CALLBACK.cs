namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::System.Runtime.InteropServices;

    /// <summary>Called by NotifyIpInterfaceChange registrations when an interface is added, deleted or changed.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal unsafe delegate void PIPINTERFACE_CHANGE_CALLBACK(void* CallerContext, MIB_IPINTERFACE_ROW* Row, MIB_NOTIFICATION_TYPE NotificationType);
}
