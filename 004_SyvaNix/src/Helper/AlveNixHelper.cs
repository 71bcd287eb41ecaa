using System;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;

namespace SyvaNix.Helper
{
    /// <summary>
    /// Windows side of the new-mail notification: a toast whose click carries the account, folder and
    /// message uid back to the app (App.RegisterToastActivation reads action=viewEmail and these keys).
    /// </summary>
    public class AlveNixHelper
    {
        public void ShowNewMailNotification(string sender, string subject, string accountId, string folderPath, uint uid)
        {
            try
            {
                new ToastContentBuilder()
                    .AddArgument("action", "viewEmail")
                    .AddArgument("accountId", accountId)
                    .AddArgument("folderPath", folderPath)
                    .AddArgument("uid", uid.ToString())
                    .AddText("New Message from " + sender)
                    .AddText(subject)
                    .Show();
            }
            catch (Exception ex)
            {
                // A missing notification platform (no AUMID, toasts disabled by policy) must not
                // disturb mail sync, which is the caller.
                Log.Warning(ex, "[Notify] could not show the new-mail toast");
            }
        }
    }
}
