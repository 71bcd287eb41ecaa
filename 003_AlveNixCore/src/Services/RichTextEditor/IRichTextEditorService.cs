namespace AlveNix.Core.Services.RichTextEditor;

/// <summary>
/// The rich-text editor a host may offer to the mail workspace. Optional: the workspace looks it
/// up through <see cref="AlveNix.Core.DependencyInjection.ServiceLocator.GetOptional{T}"/> and
/// works without one.
/// </summary>
public interface IRichTextEditorService
{
}
