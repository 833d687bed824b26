namespace Windows.Win32.Foundation
{
    /// <summary>Win32 error codes returned by the IP Helper functions this project calls.</summary>
    internal enum WIN32_ERROR : uint
    {
        /// <summary>The operation completed successfully.</summary>
        ERROR_SUCCESS = 0U,

        /// <summary>The operation completed successfully.</summary>
        NO_ERROR = 0U,

        /// <summary>Access is denied.</summary>
        ERROR_ACCESS_DENIED = 5U,

        /// <summary>The handle is invalid.</summary>
        ERROR_INVALID_HANDLE = 6U,

        /// <summary>The request is not supported.</summary>
        ERROR_NOT_SUPPORTED = 50U,

        /// <summary>The parameter is incorrect.</summary>
        ERROR_INVALID_PARAMETER = 87U,

        /// <summary>Element not found.</summary>
        ERROR_NOT_FOUND = 1168U,

        /// <summary>The network location cannot be reached.</summary>
        ERROR_NETWORK_UNREACHABLE = 1231U,

        /// <summary>The object already exists.</summary>
        ERROR_OBJECT_ALREADY_EXISTS = 5010U,
    }
}
