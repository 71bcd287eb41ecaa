namespace AlveNix.Core.Services.MailFormatting;

/// <summary>
/// Renders a message for display in the mail workspace. Optional: the workspace looks it up
/// through <see cref="AlveNix.Core.DependencyInjection.ServiceLocator.GetOptional{T}"/> and works
/// without one.
/// </summary>
public interface IMailRendererService
{
}
