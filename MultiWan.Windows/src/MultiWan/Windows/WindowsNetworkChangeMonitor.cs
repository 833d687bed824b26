/*
 * Turns Windows route, interface and IPv4 address notifications, plus the managed address and
 * availability events, into one detail-free NetworkChanged event. A GCHandle to the monitor is
 * passed to IP Helper as the callback context, so the static callbacks can find the instance.
 * Start and StopMonitoring change the registration state under _sync. Dispose stops monitoring and
 * then blocks any later Start.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using MultiWan.Core.Abstractions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.Networking.WinSock;

namespace MultiWan.Windows;

/// <summary>
/// Watches Windows route, interface, and IP address changes and signals the
/// service to re-evaluate. Route, interface, and address changes arrive as
/// IP Helper notifications; the managed network-change events cover
/// availability transitions. No policy lives here.
/// </summary>
public sealed class WindowsNetworkChangeMonitor : INetworkChangeMonitor
{
    private readonly object _sync = new();
    /// <summary>
    /// Native code calls these delegates after Start returns, so holding them in fields keeps them
    /// reachable for as long as the monitor lives.
    /// </summary>
    private readonly unsafe PIPFORWARD_CHANGE_CALLBACK _routeCallback = OnRouteChanged;
    private readonly unsafe PIPINTERFACE_CHANGE_CALLBACK _interfaceCallback = OnInterfaceChanged;
    private readonly unsafe PUNICAST_IPADDRESS_CHANGE_CALLBACK _addressCallback = OnAddressChanged;

    /// <summary>
    /// Allocated in Start and freed on a failed Start or in StopMonitoring. Its IntPtr value is the
    /// context pointer that native code hands back to the callbacks.
    /// </summary>
    private GCHandle _self;
    private HANDLE _routeHandle;
    private HANDLE _interfaceHandle;
    private HANDLE _addressHandle;
    private bool _started;
    private bool _disposed;

    public event EventHandler? NetworkChanged;

    /// <summary>Gets a value indicating whether notifications are registered.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                return _started;
            }
        }
    }

    /// <summary>Register for route, interface, and address change notifications.</summary>
    public unsafe void Start()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_started)
            {
                return;
            }

            // The GCHandle gives a pointer-sized value that Signal turns back into this instance
            // with GCHandle.FromIntPtr.
            _self = GCHandle.Alloc(this);
            var context = (void*)GCHandle.ToIntPtr(_self);

            try
            {
                HANDLE routeHandle = default;
                HANDLE interfaceHandle = default;
                HANDLE addressHandle = default;

                // AF_UNSPEC asks for both IPv4 and IPv6 changes. The false InitialNotification
                // flag means the callback is not invoked right after registering.
                ThrowIfError(PInvoke.NotifyRouteChange2(
                    ADDRESS_FAMILY.AF_UNSPEC,
                    _routeCallback,
                    context,
                    new BOOLEAN(false),
                    ref routeHandle));
                // Each handle is stored as soon as its registration succeeds. This lets the catch
                // block cancel only the registrations that were made.
                _routeHandle = routeHandle;

                ThrowIfError(PInvoke.NotifyIpInterfaceChange(
                    ADDRESS_FAMILY.AF_UNSPEC,
                    _interfaceCallback,
                    context,
                    new BOOLEAN(false),
                    ref interfaceHandle));
                _interfaceHandle = interfaceHandle;

                // Unlike the two registrations above, address notifications are limited to
                // AF_INET.
                ThrowIfError(PInvoke.NotifyUnicastIpAddressChange(
                    ADDRESS_FAMILY.AF_INET,
                    _addressCallback,
                    context,
                    new BOOLEAN(false),
                    ref addressHandle));
                _addressHandle = addressHandle;

                // Managed events are subscribed only after all three native registrations succeed,
                // so a failure leaves no managed handler to remove.
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                _started = true;
            }
            catch
            {
                // _started stays false here, so a later Start can retry from a clean state.
                CancelNative();
                _self.Free();
                throw;
            }
        }
    }

    /// <summary>Cancel notifications and release callback state.</summary>
    public void StopMonitoring()
    {
        lock (_sync)
        {
            if (!_started)
            {
                return;
            }

            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            // Native registrations are cancelled before _self is freed, because the callbacks
            // reach the monitor through that handle.
            CancelNative();
            _started = false;

            if (_self.IsAllocated)
            {
                _self.Free();
            }
        }
    }

    /// <summary>
    /// A second Dispose does no harm, since StopMonitoring returns early when the monitor is not
    /// started. A Start after Dispose throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        StopMonitoring();

        lock (_sync)
        {
            _disposed = true;
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs eventArgs)
    {
        NetworkChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs eventArgs)
    {
        NetworkChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CancelNative()
    {
        Cancel(ref _routeHandle);
        Cancel(ref _interfaceHandle);
        Cancel(ref _addressHandle);
    }

    private static unsafe void Cancel(ref HANDLE handle)
    {
        // Null handles mark registrations that never happened or were already cancelled.
        if (handle.IsNull)
        {
            return;
        }

        PInvoke.CancelMibChangeNotify2(handle);
        // Resetting the handle makes repeated CancelNative calls skip it.
        handle = default;
    }

    private static void ThrowIfError(WIN32_ERROR error)
    {
        if (error != WIN32_ERROR.NO_ERROR)
        {
            throw new InvalidOperationException(
                $"IP Helper notification registration failed with Win32 error {error}.");
        }
    }

    /// <summary>
    /// The changed row and the notification type are ignored; every kind of change produces the
    /// same signal.
    /// </summary>
    private static unsafe void OnRouteChanged(
        void* context,
        MIB_IPFORWARD_ROW2* row,
        MIB_NOTIFICATION_TYPE type)
    {
        Signal(context);
    }

    private static unsafe void OnInterfaceChanged(
        void* context,
        MIB_IPINTERFACE_ROW* row,
        MIB_NOTIFICATION_TYPE type)
    {
        Signal(context);
    }

    private static unsafe void OnAddressChanged(
        void* context,
        MIB_UNICASTIPADDRESS_ROW* row,
        MIB_NOTIFICATION_TYPE type)
    {
        Signal(context);
    }

    private static unsafe void Signal(void* context)
    {
        if ((nint)context == 0)
        {
            return;
        }

        // The event is raised on the thread that delivered the notification, outside _sync. A
        // handle whose target is not a monitor is ignored.
        if (GCHandle.FromIntPtr((nint)context).Target is WindowsNetworkChangeMonitor monitor)
        {
            monitor.NetworkChanged?.Invoke(monitor, EventArgs.Empty);
        }
    }
}
