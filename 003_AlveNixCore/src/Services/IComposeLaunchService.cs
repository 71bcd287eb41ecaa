/*
 * Builds a ComposeViewModel from an original message plus addressing, subject and body, with
 * optional account and cc, and renders a message as quoted HTML.
 */
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Services;

public interface IComposeLaunchService
{
    ComposeViewModel CreateComposer(
        EmailMessage originalEmail,
        string to,
        string subject,
        string body,
        EmailAccount? explicitAccount = null,
        string? cc = null);

    string BuildQuotedBodyAsHtml(EmailMessage original, string type);
}
