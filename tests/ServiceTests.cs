/*
 * Starts the built service as its own process for each test and observes it only through the pipe
 * and the license file. Seed writes the license file before the service starts, so the state is
 * read at load. AfterFirstCheck waits until the service reports licensed, then sleeps until 33
 * seconds after start, just past the first server check at 30 seconds, and hands the test the
 * stored state as it is then.
 */
using DorroNix.Shared;

namespace DorroNix.Tests;

/// <summary>The built DorroNixService, started as its own process: Worker and PipeServer sharing one LicenseState.</summary>
[Collection("Machine")]
public sealed class ServiceTests : IDisposable
{
    public void Dispose() => Support.DeleteLicenceFiles();

    /// <summary>
    /// The service is killed and awaited in finally, so it never outlives a test, even one that
    /// fails.
    /// </summary>
    private static void WithService(string serverUrl, Action test)
    {
        using var service = Support.Start("DorroNixService", serverUrl);
        try { test(); }
        finally { service.Kill(); service.WaitForExit(); }
    }

    [Fact]
    public void Pipe_answers_QUERY_with_the_status_and_nothing_else()
    {
        Support.DeleteLicenceFiles();
        WithService(Support.ClosedUrl(), () =>
        {
            Assert.Equal("V1:UNLICENSED", Support.Query());
            // Any request other than QUERY gets no reply line, so Query returns null.
            Assert.Null(Support.Query("STATUS"));
        });
    }

    [Fact]
    public void A_licence_whose_grace_ran_out_is_deleted_when_loaded()
    {
        // A grace clock started eight days ago is already past the seven days that the last test
        // here relies on.
        Support.Seed(LicenseStatus.Licensed, DateTime.UtcNow.AddDays(-8));
        WithService(Support.ClosedUrl(), () =>
        {
            Support.WaitUntil(() => !File.Exists(TokenStore.FilePath), 10);
            Assert.Equal("V1:UNLICENSED", Support.Query());
        });
    }

    // The first server check comes 30 s after the Service starts.
    private static void AfterFirstCheck(string serverUrl, Action<StoredState?> test)
    {
        var before = DateTime.UtcNow;
        WithService(serverUrl, () =>
        {
            Support.WaitUntil(() => Support.Query() == "V1:LICENSED", 10);
            // The sleep counts from before the service started. If licensed shows after 2 s, the
            // test sleeps about 31 s, leaving a 3-second margin after the first check.
            Thread.Sleep(TimeSpan.FromSeconds(33) - (DateTime.UtcNow - before));
            test(TokenStore.LoadOrNull());
        });
    }

    [Fact]
    public void A_refusal_starts_the_grace_clock_and_the_licence_stays_within_it()
    {
        Support.Server.Reply = (200, """{"valid":false}""");
        Support.Seed(LicenseStatus.Licensed, null);
        AfterFirstCheck(Support.Server.Url, stored =>
        {
            Assert.NotNull(stored!.GraceStarted);
            Assert.Equal("V1:LICENSED", Support.Query());
        });
    }

    [Fact]
    public void Without_a_server_the_check_changes_nothing()
    {
        Support.Seed(LicenseStatus.Licensed, null);
        AfterFirstCheck(Support.ClosedUrl(), stored =>
        {
            // An unreachable server neither starts the grace clock nor revokes the license.
            Assert.Null(stored!.GraceStarted);
            Assert.Equal("V1:LICENSED", Support.Query());
        });
    }

    [Fact]
    public void A_refusal_after_the_grace_ran_out_deletes_the_licence()
    {
        Support.Server.Reply = (200, """{"valid":false}""");
        // Still within grace when loaded; past it when the first check comes.
        Support.Seed(LicenseStatus.Licensed, DateTime.UtcNow.AddDays(-7).AddSeconds(20));
        AfterFirstCheck(Support.Server.Url, stored =>
        {
            Assert.Null(stored);
            Assert.Equal("V1:UNLICENSED", Support.Query());
        });
    }
}
