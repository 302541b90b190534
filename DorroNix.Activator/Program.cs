/*
 * Registers or removes the dorronix link scheme when the first argument asks for it; otherwise it
 * takes the clicked link dorronix://activate?email=…&key=…, activates the key with the server,
 * stores the license on success and shows the outcome as a toast notice.
 */
using System.Web;
using DorroNix.Activator;
using DorroNix.Shared;

// With no arguments FirstOrDefault gives null, which falls to the default case and exit code 2.
// The two flags match exactly and case-sensitively, while the link prefix matches in any case.
switch (args.FirstOrDefault())
{
    case "--register":
        ProtocolRegistrar.Register();
        Console.WriteLine("Registered the dorronix link scheme.");
        return 0;
    case "--unregister":
        ProtocolRegistrar.Unregister();
        Console.WriteLine("Removed the dorronix link scheme.");
        return 0;
    case string link when link.StartsWith("dorronix://activate", StringComparison.OrdinalIgnoreCase):
        // Exit code 0 is returned whatever the activation outcome, so success or failure shows
        // only in the toast text. A link that starts with the prefix but is not a valid URI makes
        // new Uri throw here, and nothing here catches it.
        await ActivateAsync(new Uri(link));
        return 0;
    default:
        Console.Error.WriteLine("Usage: DorroNix.Activator --register | --unregister | \"dorronix://activate?email=...&key=...\"");
        return 2;
}

static async Task ActivateAsync(Uri link)
{
    var query = HttpUtility.ParseQueryString(link.Query);
    var email = query["email"];
    var key = query["key"];
    // Both guards come before any server call, so an incomplete link or an unwritable store never
    // reaches the network.
    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key))
    {
        ToastNotifier.ShowError("The activation link is missing the email or the license key.");
        return;
    }
    if (!TokenStore.CanWriteMachineStore())
    {
        ToastNotifier.ShowError("The license store cannot be written. Run the activation as administrator.");
        return;
    }

    var state = TokenStore.Load();
    // The fingerprint and computer name sent come from the stored state as loaded, not from a
    // fresh reading.
    var result = await ActivationClient.ActivateAsync(email, key, state.DeviceFingerprint, state.ComputerName);
    if (result.Success)
    {
        state.Status = LicenseStatus.Licensed;
        state.Email = email;
        state.LicenseKey = key;
        state.ActivationToken = result.Token;
        state.LastVerified = DateTime.UtcNow;
        // A successful activation clears any running grace clock and stamps LastVerified in UTC.
        state.GraceStarted = null;
        TokenStore.Save(state);
        ToastNotifier.ShowSuccess("Your keyboard is activated.");
    }
    else if (result.Conflict)
    {
        // A null device list gives an empty join, so the notice then ends with ": .". Each device
        // shows as name and date, for example "DESK-1 (activated 2026-03-04)".
        var devices = (result.Devices ?? []).Select(d => $"{d.ComputerName} (activated {d.ActivatedAt:yyyy-MM-dd})");
        ToastNotifier.ShowError($"This license key is already active on other devices: {string.Join(", ", devices)}.");
    }
    else
    {
        ToastNotifier.ShowError(result.ErrorMessage ?? "Activation failed.");
    }
}
