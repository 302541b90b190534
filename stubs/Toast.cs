/*
 * Stand-in for the Windows Runtime toast classes (Windows.Data.Xml.Dom.XmlDocument and
 * Windows.UI.Notifications), compiled in when not building on Windows, where they do not exist.
 * Show prints each text of the notice to standard output, one line each, instead of a toast.
 */
namespace Windows.Data.Xml.Dom
{
    internal sealed class XmlDocument
    {
        internal System.Xml.XmlDocument Document { get; } = new();

        public void LoadXml(string xml) => Document.LoadXml(xml);
    }
}

namespace Windows.UI.Notifications
{
    internal sealed class ToastNotification(Windows.Data.Xml.Dom.XmlDocument content)
    {
        public Windows.Data.Xml.Dom.XmlDocument Content { get; } = content;
    }

    internal static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) => new(applicationId);
    }

    internal sealed class ToastNotifier(string applicationId)
    {
        public void Show(ToastNotification notification)
        {
            foreach (System.Xml.XmlNode text in notification.Content.Document.GetElementsByTagName("text"))
                Console.WriteLine($"[toast {applicationId}] {text.InnerText}");
        }
    }
}
