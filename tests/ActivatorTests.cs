/*
 * Runs the built Activator as a separate process, the way the shell starts it, against the shared
 * FakeServer or an address where nothing listens. Each test checks the exit code, the console
 * output that the toast notices print, the license file or the registry folder. Dispose deletes
 * the license files after each test, so the next one starts with no stored license.
 */
using DorroNix.Shared;

namespace DorroNix.Tests;

/// <summary>The built DorroNix.Activator, run as the shell would start it.</summary>
[Collection("Machine")]
public sealed class ActivatorTests : IDisposable
{
    private const string Link = "dorronix://activate?email=a%40b.c&key=K-1";

    public void Dispose() => Support.DeleteLicenceFiles();

    [Fact]
    public void Register_writes_the_link_command_and_unregister_removes_it()
    {
        // The shell command of the link scheme is the default value file of the open\command key,
        // in the registry folder under StubsDir.
        var command = Path.Combine(Support.StubsDir, "registry", "HKEY_CURRENT_USER", "SOFTWARE", "Classes", "dorronix", "shell", "open", "command", "(default)");
        Assert.Equal(0, Support.Run("DorroNix.Activator", Support.Server.Url, "--register").Code);
        // The command quotes both the executable path and the %1 placeholder, so a path or link
        // with spaces stays one argument.
        Assert.Equal($"\"{Support.Exe("DorroNix.Activator")}\" \"%1\"", File.ReadAllText(command));

        Assert.Equal(0, Support.Run("DorroNix.Activator", Support.Server.Url, "--unregister").Code);
        Assert.False(File.Exists(command));
    }

    [Fact]
    public void A_refused_link_shows_the_servers_message_and_stores_no_licence()
    {
        // The output must carry both a failure title and the server's own error text, and no
        // license file may be left behind.
        Support.Server.Reply = (200, """{"success":false,"error":"Key K-1 refused."}""");
        var (_, output) = Support.Run("DorroNix.Activator", Support.Server.Url, Link);
        Assert.Contains("Activation Failed", output);
        Assert.Contains("Key K-1 refused.", output);
        Assert.Null(TokenStore.LoadOrNull());
    }

    [Fact]
    public void Without_a_server_the_link_reports_it_unreachable()
    {
        // ClosedUrl frees its port again, so the connection is refused and the client reports the
        // server unreachable.
        var (_, output) = Support.Run("DorroNix.Activator", Support.ClosedUrl(), Link);
        Assert.Contains("Could not reach the activation server.", output);
    }

    [Fact]
    public void A_link_without_a_key_calls_no_server()
    {
        // Clearing Paths first means any request made during this run would show up in the
        // assertion below.
        Support.Server.Paths.Clear();
        var (_, output) = Support.Run("DorroNix.Activator", Support.Server.Url, "dorronix://activate?email=a%40b.c");
        Assert.Contains("missing the email or the license key", output);
        Assert.Empty(Support.Server.Paths);
    }

    [Fact]
    public void A_conflict_lists_the_other_devices()
    {
        // A 409 with conflict:true is the conflict case, and the date comes back in the yyyy-MM-dd
        // form of the notice.
        Support.Server.Reply = (409, """{"conflict":true,"devices":[{"computerName":"DESK-1","deviceFingerprint":"F1","activatedAt":"2026-03-04"}]}""");
        var (_, output) = Support.Run("DorroNix.Activator", Support.Server.Url, Link);
        Assert.Contains("already active on other devices: DESK-1 (activated 2026-03-04)", output);
    }

    [Fact]
    public void Anything_else_prints_the_usage_and_fails()
    {
        Assert.NotEqual(0, Support.Run("DorroNix.Activator", Support.Server.Url, "--help").Code);
    }
}
