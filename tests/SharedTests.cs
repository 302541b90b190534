using DorroNix.Shared;

namespace DorroNix.Tests;

/// <summary>The Shared library's calls, against the test-local listener this process's ActivationClient points at.</summary>
[Collection("Machine")]
public sealed class SharedTests : IDisposable
{
    public void Dispose() => Support.DeleteLicenceFiles();

    [Theory]
    [InlineData(200, """{"valid":false}""", false)]
    [InlineData(500, """{"valid":false}""", null)]
    [InlineData(200, "not json", null)]
    [InlineData(200, "{}", null)]
    public async Task CheckAsync_gives_false_on_a_refusal_and_null_without_a_usable_answer(int status, string body, bool? expected)
    {
        Support.Server.Reply = (status, body);
        Assert.Equal(expected, await ActivationClient.CheckAsync("User@Example.com", "K-1", "FP"));
    }
}
