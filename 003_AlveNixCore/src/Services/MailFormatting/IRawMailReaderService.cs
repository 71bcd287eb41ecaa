namespace AlveNix.Core.Services.MailFormatting;

/// <summary>
/// Reads a message's raw source for the mail workspace. Optional: the workspace looks it up
/// through <see cref="AlveNix.Core.DependencyInjection.ServiceLocator.GetOptional{T}"/> and works
/// without one.
/// </summary>
public interface IRawMailReaderService
{
}
