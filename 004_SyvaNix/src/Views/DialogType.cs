namespace SyvaNix.Views
{
    /// <summary>
    /// The kind of <see cref="RichDialogWindow"/>: its icon, and which buttons (and the input box) it shows.
    /// </summary>
    public enum DialogType
    {
        Info,
        Error,
        Question,
        Input
    }
}
