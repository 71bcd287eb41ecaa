namespace AlveNix.Core.Interfaces;

/// <summary>
/// Opens a URL in whatever the device treats as its default way of handling it — the browser
/// for http(s), a matching app for other links, and so on.
///
/// Kept apart from <c>IDialogService</c>, which shows messages to the user rather than acting
/// for them, and apart from any single platform.
/// </summary>
public interface ILinkService
{
    /// <summary>Hands the URL to the operating system and returns once it has been accepted.</summary>
    Task OpenAsync(string url);
}
