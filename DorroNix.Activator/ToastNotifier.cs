/*
 * Shows Windows toast notices for activation success or failure. Each public method first rewrites
 * the app identity registry entry, then builds a ToastGeneric XML payload around the escaped
 * message and passes it to Show. Show parses the payload and sends it through a notifier bound to
 * the same identity. When the process runs as SYSTEM or the registry write throws, no notice
 * appears and no exception reaches the caller.
 */
using System.Security.Principal;


namespace DorroNix.Activator;

public static class ToastNotifier
{
    private const string AppId = "DorroNix.Activator";

    public static void ShowSuccess(string message)
    {
        // Checked before the XML is built, so a skipped notice costs nothing and raises nothing.
        if (!TryEnsureAumidRegistered()) return;

        var xml = $"""
            <toast>
              <visual>
                <binding template="ToastGeneric">
                  <text>DorroNix</text>
                  <text>{Escape(message)}</text>
                </binding>
              </visual>
            </toast>
            """;
        Show(xml);
    }

    public static void ShowError(string message)
    {
        if (!TryEnsureAumidRegistered()) return;

        var xml = $"""
            <toast>
              <visual>
                <binding template="ToastGeneric">
                  <text>DorroNix — Activation Failed</text>
                  <text>{Escape(message)}</text>
                </binding>
              </visual>
            </toast>
            """;
        Show(xml);
    }

    private static void Show(string xml)
    {
        // ToastNotification takes the Windows Runtime XmlDocument, not System.Xml.
        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        doc.LoadXml(xml);
        // AppId must equal the registry key name written in TryEnsureAumidRegistered, or Windows
        // drops the toast.
        Windows.UI.Notifications.ToastNotificationManager
            .CreateToastNotifier(AppId)
            .Show(new Windows.UI.Notifications.ToastNotification(doc));
    }

    // Windows silently drops toasts if the AUMID isn't registered in HKCU.
    // SYSTEM process can't write to HKCU — skip toast silently in that case.
    private static bool TryEnsureAumidRegistered()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.IsSystem) return false;

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"SOFTWARE\Classes\AppUserModelId\DorroNix.Activator");
            key.SetValue("DisplayName", "DorroNix");
            key.SetValue("IconUri", Environment.ProcessPath ?? "");
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Replaces XML special characters with entities, so a message such as "A &amp; B" becomes "A
    /// &amp;amp; B" and LoadXml can parse it.
    /// </summary>
    private static string Escape(string s) =>
        System.Security.SecurityElement.Escape(s) ?? s;
}
