namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::System.Runtime.InteropServices;

    /// <summary>Called by NotifyRouteChange2 registrations when a route is added, deleted or changed.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal unsafe delegate void PIPFORWARD_CHANGE_CALLBACK(void* CallerContext, MIB_IPFORWARD_ROW2* Row, MIB_NOTIFICATION_TYPE NotificationType);
}
