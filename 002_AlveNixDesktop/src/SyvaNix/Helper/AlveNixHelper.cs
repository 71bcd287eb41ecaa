using System.Text.Json;
using AlveNix.Desktop;
using AlveNix.Desktop.Services;
using Serilog;


namespace SyvaNix.Helper;

public class AlveNixHelper
{
    public void ShowNewMailNotification(string sender, string subject, string accountId, string folderPath, uint uid)
    {
        // The account id, folder path and message uid are serialized to JSON and passed to the
        // notification as its action payload string.
        var actionPayload = JsonSerializer.Serialize(new NewMailPayload(accountId, folderPath, uid));

        MacNative.Notify("New Message from " + sender, subject, actionPayload);
        // The dock bounce is requested with critical set to false, right after the notification is
        // posted.
        MacNative.BounceDock(critical: false);
    }
}
