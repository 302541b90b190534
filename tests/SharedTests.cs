/*
 * Calls the Shared library inside the test process, where the module initializer points
 * ActivationClient at FakeServer. The tests cover how each client call turns a status code and
 * body into a result, the fingerprint format, a TokenStore round trip, and the fallback from a
 * damaged machine file to the per-user copy. Each reply is set on FakeServer just before the call
 * it serves.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorroNix.Shared;

namespace DorroNix.Tests;

/// <summary>The Shared library's calls, against the test-local listener this process's ActivationClient points at.</summary>
[Collection("Machine")]
public sealed class SharedTests : IDisposable
{
    public void Dispose() => Support.DeleteLicenceFiles();

    /// <summary>
    /// Only a 200 with valid:false gives false. A 500, a body that is not JSON, or JSON without
    /// valid all give null.
    /// </summary>
    [Theory]
    [InlineData(200, """{"valid":false}""", false)]
    [InlineData(500, """{"valid":false}""", null)]
    [InlineData(200, "not json", null)]
    [InlineData(200, "{}", null)]
    public async Task CheckAsync_gives_false_on_a_refusal_and_null_without_a_usable_answer(int status, string body, bool? expected)
    {
        Support.Server.Reply = (status, body);
        // The email is mixed-case on purpose, though no assertion here depends on its case.
        Assert.Equal(expected, await ActivationClient.CheckAsync("User@Example.com", "K-1", "FP"));
    }

    [Fact]
    public void The_fingerprint_is_16_uppercase_hex_characters_and_stable()
    {
        // The fingerprint must be exactly 16 uppercase hex digits and the same on every call.
        Assert.Matches("^[0-9A-F]{16}$", DeviceFingerprint.Get());
        Assert.Equal(DeviceFingerprint.Get(), DeviceFingerprint.Get());
    }

    [Fact]
    public async Task GetLicensesAsync_maps_the_list_and_gives_none_on_an_error_or_a_malformed_body()
    {
        // The second entry's date "soon" does not parse, so it maps to DateTime.MinValue instead
        // of failing the whole list.
        Support.Server.Reply = (200, """{"licenses":[{"licenseKey":"K-1","computerName":"DESK-1","deviceFingerprint":"F1","activatedAt":"2026-03-04"},{"licenseKey":"K-1","computerName":"DESK-2","deviceFingerprint":"F2","activatedAt":"soon"}]}""");
        Assert.Equal(
            [new LicenseInfo("K-1", "DESK-1", "F1", new DateTime(2026, 3, 4)), new LicenseInfo("K-1", "DESK-2", "F2", DateTime.MinValue)],
            await ActivationClient.GetLicensesAsync("a@b.c", "K-1"));

        // A non-success status gives an empty list even when the body holds licenses, and so does
        // a truncated body.
        Support.Server.Reply = (500, """{"licenses":[{"licenseKey":"K-1"}]}""");
        Assert.Empty(await ActivationClient.GetLicensesAsync("a@b.c", "K-1"));
        Support.Server.Reply = (200, "{\"licenses\":");
        Assert.Empty(await ActivationClient.GetLicensesAsync("a@b.c", "K-1"));
    }

    [Theory]
    [InlineData(500, """{"success":true}""", false)]
    [InlineData(200, """{"success":false}""", false)]
    [InlineData(200, """{"success":true}""", true)]
    public async Task DeactivateAsync_is_true_only_for_an_accepted_reply(int status, string body, bool expected)
    {
        Support.Server.Reply = (status, body);
        Assert.Equal(expected, await ActivationClient.DeactivateAsync("a@b.c", "K-1", "FP"));
    }

    [Fact]
    public void A_saved_state_loads_again_with_its_fields()
    {
        var saved = new StoredState
        {
            Status = LicenseStatus.Expired, Email = "a@b.c", LicenseKey = "K-1", ActivationToken = "T",
            LastVerified = new DateTime(2026, 1, 2), GraceStarted = new DateTime(2026, 1, 3), DeviceFingerprint = "FP", ComputerName = "PC"
        };
        TokenStore.Save(saved);
        // A strict Equivalent compares every property both ways, so any field lost in Save or Load
        // fails the test.
        Assert.Equivalent(saved, TokenStore.LoadOrNull(), strict: true);
    }

    [Fact]
    public void A_damaged_machine_file_falls_back_to_the_per_user_copy_and_copies_it()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenStore.FilePath)!);
        // Three raw bytes cannot be unprotected, so loading the machine file fails and the
        // per-user copy is tried.
        File.WriteAllBytes(TokenStore.FilePath, [1, 2, 3]);
        var legacy = new StoredState { Status = LicenseStatus.Licensed, Email = "a@b.c", LicenseKey = "K-OLD" };
        Directory.CreateDirectory(Path.GetDirectoryName(Support.LegacyFile)!);
        // The per-user copy is JSON protected in CurrentUser scope.
        File.WriteAllBytes(Support.LegacyFile, ProtectedData.Protect(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(legacy)), null, DataProtectionScope.CurrentUser));

        Assert.Equal("K-OLD", TokenStore.LoadOrNull()!.LicenseKey);
        // With the per-user file gone, K-OLD still loads, which shows the first load rewrote the
        // machine file from that copy.
        File.Delete(Support.LegacyFile);
        Assert.Equal("K-OLD", TokenStore.LoadOrNull()!.LicenseKey);
    }
}
