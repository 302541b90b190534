using DorroNix.Shared;

namespace DorroNix.Tests;

/// <summary>The built DorroNixService, started as its own process: Worker and PipeServer sharing one LicenseState.</summary>
[Collection("Machine")]
public sealed class ServiceTests : IDisposable
{
    public void Dispose() => Support.DeleteLicenceFiles();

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
            Assert.Null(Support.Query("STATUS"));
        });
    }

    [Fact]
    public void A_licence_whose_grace_ran_out_is_deleted_when_loaded()
    {
        Support.Seed(LicenseStatus.Licensed, DateTime.UtcNow.AddDays(-8));
        WithService(Support.ClosedUrl(), () =>
        {
            Support.WaitUntil(() => !File.Exists(TokenStore.FilePath), 10);
            Assert.Equal("V1:UNLICENSED", Support.Query());
        });
    }
}
