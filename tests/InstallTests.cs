/*
 * Installs the service twice and then uninstalls it, checking the settings the service control
 * tool records as one file per setting. The second install must reconfigure the existing service
 * instead of failing. Uninstall runs in finally, so the service is removed even when an assertion
 * fails, and its record and process must both be gone afterwards.
 */
using System.Diagnostics;

namespace DorroNix.Tests;

/// <summary>DorroNixService --install and --uninstall through the sc.exe stand-in of stubs/.</summary>
[Collection("Machine")]
public sealed class InstallTests
{
    /// <summary>
    /// One folder per service under StubsDir, holding a file for each recorded setting.
    /// </summary>
    private static readonly string Record = Path.Combine(Support.StubsDir, "services", "DorroNixService");

    private static string Setting(string name) => File.ReadAllText(Path.Combine(Record, name));

    [Fact]
    public void Install_creates_and_starts_the_service_again_reconfigures_and_uninstall_removes_it()
    {
        try
        {
            var (code, output) = Support.Run("DorroNixService", Support.Server.Url, "--install");
            Assert.Equal(0, code);
            Assert.Contains("Windows Service 'DorroNixService' installed and started.", output);
            Assert.Equal(Support.Exe("DorroNixService"), Setting("binPath"));
            Assert.Equal(("auto", "LocalSystem"), (Setting("start"), Setting("obj")));
            Assert.Equal("Manages license state for the DorroNix Professional keyboard.", Setting("description"));
            Assert.Equal("restart/5000/restart/5000/restart/30000", Setting("actions"));
            // A pipe answer right after install shows the service is running, and with no license
            // file it reports unlicensed.
            Assert.Equal("V1:UNLICENSED", Support.Query());

            (code, output) = Support.Run("DorroNixService", Support.Server.Url, "--install");
            Assert.Equal(0, code);
            Assert.Contains("ChangeServiceConfig SUCCESS", output);
        }
        finally
        {
            var (code, output) = Support.Run("DorroNixService", Support.Server.Url, "--uninstall");
            Assert.Equal(0, code);
            Assert.Contains("removed.", output);
        }
        Assert.False(Directory.Exists(Record));
        Assert.Empty(Process.GetProcessesByName("DorroNixService"));
    }
}
