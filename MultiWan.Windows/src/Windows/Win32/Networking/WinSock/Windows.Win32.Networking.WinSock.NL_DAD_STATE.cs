namespace Windows.Win32.Networking.WinSock
{
    /// <summary>Duplicate address detection state of a unicast address (nldef.h).</summary>
    internal enum NL_DAD_STATE
    {
        NldsInvalid = 0,
        NldsTentative = 1,
        NldsDuplicate = 2,
        NldsDeprecated = 3,
        NldsPreferred = 4,
    }
}
