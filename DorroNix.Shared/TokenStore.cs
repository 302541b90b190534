/*
 * Keeps the license state as JSON, encrypted with Windows Data Protection in machine scope and
 * stored in the common application data folder, so every user account on the machine can read it.
 * LoadOrNull reads that file first, then an older per-user copy encrypted in user scope, and
 * copies the older state into the machine file when it finds one. Load falls back to a new
 * unlicensed state. Save writes a temporary file and moves it over the target, and
 * CanWriteMachineStore lets a caller check in advance whether that folder accepts writes.
 */
using System.IO;

namespace DorroNix.Shared;

public enum LicenseStatus { Unlicensed, Licensed, Expired }

/// <summary>
/// Serialized with the default System.Text.Json settings, so the file uses the PascalCase property
/// names; Email and LicenseKey have no initializer and stay null in the state that Unlicensed
/// builds.
/// </summary>
public class StoredState
{
    public LicenseStatus Status              {get;set;}
    public string        Email               {get;set;}
    public string        LicenseKey          {get;set;}
    public string?       ActivationToken     {get;set;}
    public DateTime?     LastVerified        {get;set;}
    public DateTime?     GraceStarted        {get;set;}
    public string        DeviceFingerprint   {get;set;} = "";
    public string        ComputerName        {get;set;} = "";
}

public static class TokenStore
{
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DorroNix", "license.dat");
    // Previously stored under Roaming AppData; kept as a fallback so existing installs keep their license.
    private static readonly string LegacyFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DorroNix", "license.dat");

    // Loads the stored state (primary location, then the legacy one), or null if neither exists / can be read.
    public static StoredState? LoadOrNull()
    {
        var state = TryLoad(FilePath, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        if (state is not null) return state;

        state = TryLoad(LegacyFilePath, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        if (state is not null)
        {
            // One-time migration so every user on the machine keeps seeing the license.
            try { Save(state); } catch { }
            // The legacy file is left in place. If the save fails, the state is still returned and
            // the migration is tried again on the next load.
            return state;
        }

        return null;
    }

    private static StoredState? TryLoad(string path, System.Security.Cryptography.DataProtectionScope scope)
    {
        // A missing file returns null without trying to decrypt anything.
        if (!File.Exists(path)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(path);
            var bytes     = System.Security.Cryptography.ProtectedData
                .Unprotect(encrypted, null, scope);
            return System.Text.Json.JsonSerializer.Deserialize<StoredState>(
                System.Text.Encoding.UTF8.GetString(bytes));
        }
        catch
        {
            // An unreadable file, bytes protected in another scope or on another machine, or bad
            // JSON all give null, so a damaged machine file falls through to the legacy copy.
            return null;
        }
    }

    public static StoredState Load() => LoadOrNull() ?? Unlicensed();

    // An unlicensed state that already carries this machine's fingerprint and name.
    private static StoredState Unlicensed() => new()
    {
        Status            = LicenseStatus.Unlicensed,
        DeviceFingerprint = DeviceFingerprint.Get(),
        ComputerName      = Environment.MachineName
    };

    public static void Save(StoredState state)
    {
        // Creates the folder on the first save. FilePath is built with Path.Combine, so it has a
        // parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json      = System.Text.Json.JsonSerializer.Serialize(state);
        var plaintext = System.Text.Encoding.UTF8.GetBytes(json);
        var encrypted = System.Security.Cryptography.ProtectedData
            .Protect(plaintext, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        // Writing to a side file and then moving it means an interrupted write leaves the previous
        // license.dat whole instead of truncated.
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, encrypted);
        File.Move(tmp, FilePath, overwrite: true);
    }

    public static bool CanWriteMachineStore()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            // The random name keeps the probe from colliding with an existing file or with a check
            // running at the same time.
            var probe = Path.Combine(dir, $".write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            // Any failure, such as denied access when the folder is created, written or cleaned
            // up, reports false.
            return false;
        }
    }
}
