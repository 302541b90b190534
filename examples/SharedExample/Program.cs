/*
 * Example of the Shared library's public calls: prints this machine's fingerprint and stored
 * license status, then lists the licenses of the email and key given and asks the server to
 * deactivate this device.
 */
using DorroNix.Shared;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: SharedExample EMAIL LICENSE-KEY");
    return 2;
}

var (email, key) = (args[0], args[1]);
var fingerprint = DeviceFingerprint.Get();
Console.WriteLine($"Fingerprint: {fingerprint}");
Console.WriteLine($"Status: {TokenStore.Load().Status}");

var licenses = await ActivationClient.GetLicensesAsync(email, key);
if (licenses.Length == 0)
    Console.WriteLine("Licenses: no licences");
foreach (var l in licenses)
    Console.WriteLine($"License: {l.LicenseKey} on {l.ComputerName} ({l.DeviceFingerprint}) since {l.ActivatedAt:yyyy-MM-dd}");

var deactivated = await ActivationClient.DeactivateAsync(email, key, fingerprint);
Console.WriteLine(deactivated ? "Deactivation: accepted" : "Deactivation: refused");
return 0;
