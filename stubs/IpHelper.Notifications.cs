// Stand-in, not Windows: these Windows.Win32.PInvoke members stand in for Windows itself (the IP
// Helper change notifications in iphlpapi.dll). Registered callbacks run on thread-pool threads:
//   - route callbacks when a route is created or deleted through this stand-in, and when the
//     kernel routes of the namespace change (checked once a second while anything is registered);
//   - interface callbacks when an interface appears, disappears or changes its up/running state,
//     carrier or MTU (same check);
//   - unicast address callbacks are registered but never called: address changes reach the
//     service through .NET's NetworkChange events, which work on Linux.
// As on Windows, CancelMibChangeNotify2 returns only once no callback of that registration is
// running, and none runs after it.
using MultiWan.Stubs;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.Networking.WinSock;

namespace Windows.Win32;

internal static unsafe partial class PInvoke
{
    private static readonly object NotifyLock = new();
    private static readonly Dictionary<nint, Registration> Registrations = [];
    private static nint lastHandle;
    private static Timer? pollTimer;
    private static Dictionary<string, LinuxInterface> polledInterfaces = [];
    private static HashSet<StubRoute> polledKernelRoutes = [];

    internal static WIN32_ERROR NotifyRouteChange2(
        ADDRESS_FAMILY AddressFamily,
        PIPFORWARD_CHANGE_CALLBACK Callback,
        void* CallerContext,
        BOOLEAN InitialNotification,
        ref HANDLE NotificationHandle) =>
        Register(AddressFamily, Callback, CallerContext, InitialNotification, ref NotificationHandle);

    internal static WIN32_ERROR NotifyIpInterfaceChange(
        ADDRESS_FAMILY Family,
        PIPINTERFACE_CHANGE_CALLBACK Callback,
        void* CallerContext,
        BOOLEAN InitialNotification,
        ref HANDLE NotificationHandle) =>
        Register(Family, Callback, CallerContext, InitialNotification, ref NotificationHandle);

    internal static WIN32_ERROR NotifyUnicastIpAddressChange(
        ADDRESS_FAMILY Family,
        PUNICAST_IPADDRESS_CHANGE_CALLBACK Callback,
        void* CallerContext,
        BOOLEAN InitialNotification,
        ref HANDLE NotificationHandle) =>
        Register(Family, Callback, CallerContext, InitialNotification, ref NotificationHandle);

    internal static WIN32_ERROR CancelMibChangeNotify2(HANDLE NotificationHandle)
    {
        lock (NotifyLock)
        {
            if (!Registrations.Remove(NotificationHandle.Value))
            {
                return WIN32_ERROR.ERROR_INVALID_HANDLE;
            }

            if (Registrations.Count == 0)
            {
                pollTimer?.Dispose();
                pollTimer = null;
            }

            return WIN32_ERROR.NO_ERROR;
        }
    }

    private static WIN32_ERROR Register(
        ADDRESS_FAMILY family,
        Delegate callback,
        void* context,
        BOOLEAN initialNotification,
        ref HANDLE notificationHandle)
    {
        if (callback is null || family is not (ADDRESS_FAMILY.AF_UNSPEC or ADDRESS_FAMILY.AF_INET or ADDRESS_FAMILY.AF_INET6))
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        lock (NotifyLock)
        {
            if (pollTimer is null)
            {
                IReadOnlyList<LinuxInterface> interfaces = LinuxInterfaces.Read();
                polledInterfaces = interfaces.ToDictionary(candidate => candidate.Name);
                polledKernelRoutes = [.. ReadKernelRoutes(interfaces)];
                pollTimer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }

            var registration = new Registration(++lastHandle, family, callback, (nint)context);
            Registrations.Add(registration.Handle, registration);
            notificationHandle = new HANDLE(registration.Handle);
            if (initialNotification)
            {
                Invoke(registration, null, null, MIB_NOTIFICATION_TYPE.MibInitialNotification);
            }
        }

        return WIN32_ERROR.NO_ERROR;
    }

    private static void RaiseRouteChange(MIB_IPFORWARD_ROW2 row, MIB_NOTIFICATION_TYPE type)
    {
        lock (NotifyLock)
        {
            foreach (Registration registration in Registrations.Values)
            {
                if (registration.Callback is PIPFORWARD_CHANGE_CALLBACK
                    && (registration.Family == ADDRESS_FAMILY.AF_UNSPEC || registration.Family == row.DestinationPrefix.Prefix.si_family))
                {
                    Invoke(registration, row, null, type);
                }
            }
        }
    }

    private static void RaiseInterfaceChange(LinuxInterface changed, MIB_NOTIFICATION_TYPE type)
    {
        foreach (Registration registration in Registrations.Values)
        {
            if (registration.Callback is PIPINTERFACE_CHANGE_CALLBACK)
            {
                // An AF_UNSPEC registration gets one callback per change, always with Family
                // AF_INET. A registration for one family gets the changes of every interface,
                // whether or not that family is enabled on it. Windows instead reports IPv4 and
                // IPv6 interfaces separately, each with its own family, and skips families that
                // were not registered.
                var row = new MIB_IPINTERFACE_ROW
                {
                    Family = registration.Family == ADDRESS_FAMILY.AF_UNSPEC ? ADDRESS_FAMILY.AF_INET : registration.Family,
                    InterfaceIndex = changed.Index,
                };
                row.InterfaceLuid.Value = changed.Luid;
                Invoke(registration, null, row, type);
            }
        }
    }

    /// <summary>Compares the kernel routes and interfaces with the previous check and reports the differences.</summary>
    private static void Poll()
    {
        IReadOnlyList<LinuxInterface> interfaces = LinuxInterfaces.Read();
        Dictionary<string, LinuxInterface> currentInterfaces = interfaces.ToDictionary(candidate => candidate.Name);
        HashSet<StubRoute> currentRoutes = [.. ReadKernelRoutes(interfaces)];
        lock (NotifyLock)
        {
            if (pollTimer is null)
            {
                return;
            }

            foreach (LinuxInterface current in currentInterfaces.Values)
            {
                if (!polledInterfaces.TryGetValue(current.Name, out LinuxInterface? previous))
                {
                    RaiseInterfaceChange(current, MIB_NOTIFICATION_TYPE.MibAddInstance);
                }
                else if (current.Index != previous.Index || current.Flags != previous.Flags || current.OperState != previous.OperState
                    || current.Carrier != previous.Carrier || current.Mtu != previous.Mtu)
                {
                    RaiseInterfaceChange(current, MIB_NOTIFICATION_TYPE.MibParameterNotification);
                }
            }

            foreach (LinuxInterface previous in polledInterfaces.Values.Where(previous => !currentInterfaces.ContainsKey(previous.Name)))
            {
                RaiseInterfaceChange(previous, MIB_NOTIFICATION_TYPE.MibDeleteInstance);
            }

            foreach (StubRoute added in currentRoutes.Except(polledKernelRoutes))
            {
                RaiseRouteChange(added.ToRow(), MIB_NOTIFICATION_TYPE.MibAddInstance);
            }

            foreach (StubRoute removed in polledKernelRoutes.Except(currentRoutes))
            {
                RaiseRouteChange(removed.ToRow(), MIB_NOTIFICATION_TYPE.MibDeleteInstance);
            }

            polledInterfaces = currentInterfaces;
            polledKernelRoutes = currentRoutes;
        }
    }

    /// <summary>
    /// Calls the callback on a thread-pool thread, under NotifyLock so that a cancellation waits
    /// for it, and only while the registration still exists.
    /// </summary>
    private static void Invoke(Registration registration, MIB_IPFORWARD_ROW2? routeRow, MIB_IPINTERFACE_ROW? interfaceRow, MIB_NOTIFICATION_TYPE type)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (NotifyLock)
            {
                if (!Registrations.ContainsKey(registration.Handle))
                {
                    return;
                }

                void* context = (void*)registration.Context;
                switch (registration.Callback)
                {
                    case PIPFORWARD_CHANGE_CALLBACK route:
                        MIB_IPFORWARD_ROW2 routeCopy = routeRow.GetValueOrDefault();
                        route(context, routeRow is null ? null : &routeCopy, type);
                        break;
                    case PIPINTERFACE_CHANGE_CALLBACK changedInterface:
                        MIB_IPINTERFACE_ROW interfaceCopy = interfaceRow.GetValueOrDefault();
                        changedInterface(context, interfaceRow is null ? null : &interfaceCopy, type);
                        break;
                    case PUNICAST_IPADDRESS_CHANGE_CALLBACK address:
                        address(context, null, type);
                        break;
                }
            }
        });
    }

    private sealed record Registration(nint Handle, ADDRESS_FAMILY Family, Delegate Callback, nint Context);
}
