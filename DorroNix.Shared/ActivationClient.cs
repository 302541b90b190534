/*
 * Sends JSON POST requests to an online activation service to activate, check, deactivate or list
 * licenses, lowercasing the email first, and maps the replies into the public records. The four
 * calls share one static HttpClient and one camelCase JSON options object. Network failures and
 * timeouts come back as failure values, not exceptions: an ActivationResult with a message, null,
 * false, or an empty array. The environment variable DORRONIX_ACTIVATION_URL, when set, replaces
 * the built-in server address. Dates arrive as text and are parsed with DateTime.TryParse, and any that fail
 * to parse become DateTime.MinValue.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;

namespace DorroNix.Shared;

public record DeviceInfo(string ComputerName, string DeviceFingerprint, DateTime ActivatedAt);
public record LicenseInfo(string LicenseKey, string ComputerName, string DeviceFingerprint, DateTime ActivatedAt);
public record ActivationResult(bool Success, string? Token, string? ErrorMessage, bool Conflict = false, DeviceInfo[]? Devices = null);

public static class ActivationClient
{
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("DORRONIX_ACTIVATION_URL") ?? "https://activation.example/api";
    /// <summary>
    /// A request that exceeds the 30-second timeout throws TaskCanceledException, which the callers
    /// below treat as an unreachable server.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The camelCase policy lets reply fields such as "success" or "devices" bind to the PascalCase
    /// DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private class ActivateDto
    {
        public bool Success {get;init;}
        public string? Token {get;init;}
        public string? Error {get;init;}
        public bool Conflict {get;init;}
        public DeviceDto[]? Devices {get;init;}
    }

    private class DeviceDto
    {
        public string ComputerName {get;init;}="";
        public string DeviceFingerprint {get;init;}="";
        /// <summary>
        /// Kept as text so a malformed date does not make deserialization throw; it is parsed later
        /// and falls back to DateTime.MinValue.
        /// </summary>
        public string ActivatedAt {get;init;}="";
    }

    private class CheckDto { public bool? Valid {get;init;} }
    private class DeactivateDto { public bool Success {get;init;} }
    private class LicensesDto { public LicenseItemDto[]? Licenses {get;init;} }
    private class LicenseItemDto
    {
        public string LicenseKey {get;init;}="";
        public string ComputerName {get;init;}="";
        public string DeviceFingerprint {get;init;}="";
        public string ActivatedAt {get;init;}="";
    }

    public static async Task<ActivationResult> ActivateAsync(string email, string licenseKey, string deviceFingerprint, string computerName, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync($"{BaseUrl}/activate",
                new { email = email.ToLowerInvariant(), licenseKey, deviceFingerprint, computerName }, ct);

            // The HTTP status is not checked here, so an error status with a JSON body still
            // reaches the checks below and can report its Error text.
            var dto = await response.Content.ReadFromJsonAsync<ActivateDto>(_json, ct);
            if (dto is null)
                return new ActivationResult(false, null, "Unexpected server response.");

            // Conflict is checked before Success, so a conflicting reply yields Conflict true, a
            // null error message and the listed devices, with a null list read as empty.
            if (dto.Conflict)
            {
                var devices = (dto.Devices ?? []).Select(d =>
                    new DeviceInfo(d.ComputerName, d.DeviceFingerprint,
                        DateTime.TryParse(d.ActivatedAt, out var dt) ? dt : DateTime.MinValue)).ToArray();
                return new ActivationResult(false, null, null, Conflict: true, Devices: devices);
            }

            return dto.Success
                ? new ActivationResult(true, dto.Token, null)
                : new ActivationResult(false, null, dto.Error ?? "Activation failed.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ActivationResult(false, null, "Could not reach the activation server.");
        }
        catch (JsonException)
        {
            return new ActivationResult(false, null, "Unexpected server response.");
        }
    }

    /// <summary>
    /// True when the server accepts the license, false when it rejects it, and null when no usable
    /// answer arrives: no connection, a timeout, an error status, or a body without "valid".
    /// </summary>
    public static async Task<bool?> CheckAsync(string email, string licenseKey, string deviceFingerprint, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync($"{BaseUrl}/check",
                new { email = email.ToLowerInvariant(), licenseKey, deviceFingerprint }, ct);

            if (!response.IsSuccessStatusCode) return null;

            var dto = await response.Content.ReadFromJsonAsync<CheckDto>(_json, ct);
            return dto?.Valid;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public static async Task<bool> DeactivateAsync(string email, string licenseKey, string deviceFingerprint, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync($"{BaseUrl}/deactivate",
                new { email = email.ToLowerInvariant(), licenseKey, deviceFingerprint }, ct);

            // Any non-2xx status returns false before the body is read.
            if (!response.IsSuccessStatusCode) return false;

            var dto = await response.Content.ReadFromJsonAsync<DeactivateDto>(_json, ct);
            // A null body and a body whose Success is false both give false.
            return dto?.Success == true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static async Task<LicenseInfo[]> GetLicensesAsync(string email, string licenseKey, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync($"{BaseUrl}/licenses",
                new { email = email.ToLowerInvariant(), licenseKey }, ct);

            // An error status gives the same empty array as an account with no licenses.
            if (!response.IsSuccessStatusCode) return [];

            var dto = await response.Content.ReadFromJsonAsync<LicensesDto>(_json, ct);
            return (dto?.Licenses ?? []).Select(l =>
                new LicenseInfo(l.LicenseKey, l.ComputerName, l.DeviceFingerprint,
                    DateTime.TryParse(l.ActivatedAt, out var dt) ? dt : DateTime.MinValue)).ToArray();
        }
        catch
        {
            // Every exception, including malformed JSON, also ends in an empty array.
            return [];
        }
    }
}
