/*
 * Hashes the Windows MachineGuid with SHA-256 and returns the first 16 uppercase hex characters;
 * if the value is missing, the text "unknown" is hashed instead.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace DorroNix.Shared;

public static class DeviceFingerprint
{
    public static string Get()
    {
        var guid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid", null) as string ?? "unknown";

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(guid));
        return Convert.ToHexString(hash)[..16];
    }
}
