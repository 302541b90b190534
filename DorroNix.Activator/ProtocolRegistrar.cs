/*
 * Writes and removes the per-user registry keys under HKCU\SOFTWARE\Classes that make dorronix
 * links launch the running executable, plus the app identity entry that notifications need.
 * Register can be run again safely because CreateSubKey opens keys that already exist.
 */
using Microsoft.Win32;

namespace DorroNix.Activator;

public static class ProtocolRegistrar
{
    private const string Protocol = "dorronix";

    public static void Register()
    {
        // The path stored is whichever executable is running Register.
        var exePath = Environment.ProcessPath!;

        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\dorronix"))
        {
            key.SetValue(null, "URL:dorronix Protocol");
            // An empty "URL Protocol" value is what marks the key as a link scheme for the shell.
            key.SetValue("URL Protocol", "");
        }

        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\dorronix\shell\open\command"))
        {
            // The shell replaces %1 with the clicked link. The quotes keep an executable path that
            // contains spaces as one argument.
            key.SetValue(null, $"\"{exePath}\" \"%1\"");
        }

        // AUMID registration required for toast notifications
        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\AppUserModelId\DorroNix.Activator"))
        {
            key.SetValue("DisplayName", "DorroNix");
            key.SetValue("IconUri", exePath);
        }
    }

    public static void Unregister()
    {
        // With throwOnMissingSubKey false, Unregister does nothing when the keys are already gone.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\dorronix", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\AppUserModelId\DorroNix.Activator", throwOnMissingSubKey: false);
    }
}
