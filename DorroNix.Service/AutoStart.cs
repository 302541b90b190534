/*
 * Registers, reconfigures or removes the DorroNixService Windows service by running sc.exe as a
 * child process. Install first deletes the old Run-key value and kills other copies of the
 * executable, so it can replace a running binary. It then creates the service, or reconfigures it
 * if a query succeeds, and sets its description and restart-on-failure actions before starting it.
 * Uninstall stops the service, kills leftover processes and deletes the service, then pauses so
 * that an immediate reinstall works.
 */
using System.Diagnostics;

namespace DorroNix.Service;

/// <summary>
/// Manages the DorroNixService Windows Service registration.
/// Replaces the old HKLM Run-key approach with a proper service that has
/// failure-recovery settings and correct privilege level.
/// </summary>
public static class AutoStart
{
    private const string ServiceName = "DorroNixService";
    private const string DisplayName = "DorroNix License Service";
    private const string Description =
        "Manages license state for the DorroNix Professional keyboard.";
    private const string LegacyRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public static void Install()
    {
        var exePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot determine executable path.");

        // Clean up old HKLM Run entry from the autostart era
        RemoveLegacyRunEntry();

        // Kill all other running service instances. Retry a few times for stragglers.
        int currentPid = Environment.ProcessId;
        // Up to 10 passes, 500 ms apart, so processes that take a while to exit get about 5
        // seconds before the loop gives up. The process running this code is excluded so it does
        // not kill itself.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            var others = Process.GetProcessesByName(ServiceName)
                .Where(p => p.Id != currentPid).ToArray();
            if (others.Length == 0) break;
            foreach (var p in others)
            {
                // Kill failures are swallowed, for example when the process exited between
                // enumeration and Kill. Every handle is disposed either way.
                try { p.Kill(); } catch { }
                finally { p.Dispose(); }
            }
            Thread.Sleep(500);
        }

        // Stop existing instance (may be stopped, fine)
        Sc("stop", ServiceName);

        // Create or configure the service
        string verb = Sc("query", ServiceName) == 0 ? "config" : "create";
        // The verb above comes from the query result: exit code 0 means the service already
        // exists, so its settings are changed with "config" instead of failing on "create". The
        // "name=" and value tokens stay separate arguments, in the form sc.exe expects.
        ScOrThrow(verb, ServiceName,
            "binPath=", exePath,
            "start=", "auto",
            "obj=", "LocalSystem",
            "DisplayName=", DisplayName);

        // Unlike the stop, query and start calls, these configuration steps throw on a non-zero
        // exit code, which ends Install before the service is started.
        ScOrThrow("description", ServiceName, Description);

        // Restart on crash: 3 attempts with 5s, 5s, 30s delays
        ScOrThrow("failure", ServiceName,
            "reset=", "86400",
            "actions=", "restart/5000/restart/5000/restart/30000");

        // Started through Sc rather than ScOrThrow, so a failed start does not throw, and the
        // message below is still printed.
        Sc("start", ServiceName);
        Console.WriteLine($"Windows Service '{ServiceName}' installed and started.");
    }

    public static void Uninstall()
    {
        RemoveLegacyRunEntry();
        // Stop gracefully; if the service is stuck, we still need to delete it
        // so the next install can create a fresh one.
        Sc("stop", ServiceName);

        // Kill ALL running instances of DorroNixService.exe (excluding ourselves).
        // This handles the case where sc stop can't stop it in time.
        int currentPid = Environment.ProcessId;
        // Allows twice as many passes as Install, up to about 10 seconds at 500 ms each, because a
        // service that ignored the stop may need longer to die.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            var others = Process.GetProcessesByName(ServiceName)
                .Where(p => p.Id != currentPid).ToArray();
            if (others.Length == 0) break;
            foreach (var p in others)
            {
                try { p.Kill(); } catch { }
                finally { p.Dispose(); }
            }
            Thread.Sleep(500);
        }

        // Delete the service
        Sc("delete", ServiceName);
        // Give the SCM time to fully release the service handles,
        // otherwise the next create/config will fail with "marked for deletion".
        Thread.Sleep(1500);
        Console.WriteLine($"Windows Service '{ServiceName}' removed.");
    }

    /// <summary>
    /// Removes the old HKLM Run-key entry left over from the Run-key autostart approach.
    /// </summary>
    private static void RemoveLegacyRunEntry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(LegacyRunKey, writable: true);
            // The key is null when the Run key cannot be found, and a missing value is ignored, so
            // running this again does nothing.
            key?.DeleteValue(ServiceName, throwOnMissingValue: false);
        }
        catch { /* best-effort cleanup */ }
    }

    /// <summary>
    /// Returns sc.exe's exit code. ArgumentList quotes each token separately, so an executable path
    /// containing spaces stays one argument.
    /// </summary>
    private static int Sc(params string[] args)
    {
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start sc.exe");
        // Waits until sc.exe exits, as ExitCode throws while the process still runs.
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Throws with the full command line and exit code so the caller can see which sc.exe step
    /// failed.
    /// </summary>
    private static void ScOrThrow(params string[] args)
    {
        var code = Sc(args);
        if (code != 0)
            throw new InvalidOperationException($"sc.exe {string.Join(" ", args)} failed with exit code {code}");
    }
}
