namespace Windows.Win32.NetworkManagement.IpHelper
{
    /// <summary>The kind of change a Notify* callback reports.</summary>
    internal enum MIB_NOTIFICATION_TYPE
    {
        /// <summary>A parameter of the row changed.</summary>
        MibParameterNotification = 0,

        /// <summary>A row was added.</summary>
        MibAddInstance = 1,

        /// <summary>A row was deleted.</summary>
        MibDeleteInstance = 2,

        /// <summary>The initial notification requested at registration; the row is null.</summary>
        MibInitialNotification = 3,
    }
}
