namespace AlveNix.Core.Interfaces
{
    public interface IDialogService
    {
        /// <summary>
        /// Synchronous question; the awaitable form is AskQuestionAsync.
        /// </summary>
        void ShowMessage(string title, string message);
        void ShowError(string title, string error);
        bool AskQuestion(string title, string question);
        /// <summary>
        /// Returns null when the user cancels the input dialog.
        /// </summary>
        Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "");
        /// <summary>
        /// Returns null when the user cancels the picker.
        /// </summary>
        Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime);
        Task<bool> AskQuestionAsync(string title, string message);
        void ShowSignatureEditor();
        /// <summary>Asks where to save and returns the chosen full path, or null on cancel.</summary>
        string? ShowSaveFileDialog(string defaultFileName);
        /// <summary>Pick one or more files to attach, or null/empty on cancel.</summary>
        Task<List<string>?> PickAttachmentFilesAsync();
    }
}
