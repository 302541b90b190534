/*
 * Holds the current license status as an int, accessed with volatile reads and writes so the
 * worker and pipe server see updates.
 */
using DorroNix.Shared;

namespace DorroNix.Service;

/// <summary>Shared, thread-safe license status. The pipe server never touches disk.</summary>
public class LicenseState
{
    private int _status;

    public LicenseStatus Status
    {
        get => (LicenseStatus)Volatile.Read(ref _status);
        set => Volatile.Write(ref _status, (int)value);
    }
}
