/*
 * Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled in when
 * not building on Windows. Each key is a folder under one root folder, DORRONIX_STUBS_DIR/registry
 * (by default ~/.dorronix-stubs/registry), and each value a file holding its text, so a value
 * written by one process is read by the next. The default value is the file "(default)". Only the
 * members the project calls are here.
 */
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");

    internal static string Root => Path.Combine(
        Environment.GetEnvironmentVariable("DORRONIX_STUBS_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorronix-stubs"),
        "registry");

    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        var value = new RegistryKey(keyName).GetValue(valueName);
        // Windows setup fills MachineGuid on every machine; here the machine id stands for it.
        if (value is null && valueName == "MachineGuid" && File.Exists("/etc/machine-id"))
            value = File.ReadAllText("/etc/machine-id").Trim();
        return value ?? defaultValue;
    }
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _name;

    internal RegistryKey(string name) => _name = name;

    private string Folder => Path.Combine([Registry.Root, .. _name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
    private string ValueFile(string? name) => Path.Combine(Folder, string.IsNullOrEmpty(name) ? "(default)" : name);

    public RegistryKey CreateSubKey(string subkey)
    {
        var key = new RegistryKey($@"{_name}\{subkey}");
        Directory.CreateDirectory(key.Folder);
        return key;
    }

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = new RegistryKey($@"{_name}\{name}");
        return Directory.Exists(key.Folder) ? key : null;
    }

    public object? GetValue(string? name) => File.Exists(ValueFile(name)) ? File.ReadAllText(ValueFile(name)) : null;

    public void SetValue(string? name, object value) => File.WriteAllText(ValueFile(name), value.ToString());

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (File.Exists(ValueFile(name))) File.Delete(ValueFile(name));
        else if (throwOnMissingValue) throw new ArgumentException($"No value named '{name}' exists.");
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var key = new RegistryKey($@"{_name}\{subkey}");
        if (Directory.Exists(key.Folder)) Directory.Delete(key.Folder, recursive: true);
        else if (throwOnMissingSubKey) throw new ArgumentException($"No subkey named '{subkey}' exists.");
    }

    public void Dispose() { }
}
