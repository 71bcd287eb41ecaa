using Microsoft.Win32;
using AlveNix.Core.Interfaces;
using System.Threading.Tasks;
using System.IO;
using AlveNix.Core.Services;

namespace SyvaNix.Services
{
    public class WpfFileService : IFileService
    {
        /// <summary>
        /// Synchronous and must be called on the UI thread. Cancel returns an empty string, not
        /// null.
        /// </summary>
        public string PickFile()
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select a file to attach",
                Filter = "All Files (*.*)|*.*|Images|*.jpg;*.jpeg;*.png|Documents|*.pdf;*.docx;*.txt",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                return openFileDialog.FileName;
            }

            return string.Empty;
        }

        /// <summary>
        /// The dialog runs synchronously, so the returned Task is already completed.
        /// </summary>
        public Task<string> PickFileAsync()
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select a file to attach",
                Filter = "All Files (*.*)|*.*|Images|*.jpg;*.jpeg;*.png|Documents|*.pdf;*.docx;*.txt",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                return Task.FromResult(openFileDialog.FileName);
            }

            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Asks where to save with the save dialog, writes the bytes there and marks the file as
        /// downloaded. Null when cancelled.
        /// </summary>
        public async Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null)
        {
            var path = PickSavePath(suggestedFileName);
            if (path == null)
            {
                return null;
            }

            await File.WriteAllBytesAsync(path, bytes);
            DownloadMark.Apply(path);
            return path;
        }

        /// <summary>
        /// Copies an app-local file to where the save dialog points and marks the copy as
        /// downloaded. Null when cancelled.
        /// </summary>
        public async Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null)
        {
            var path = PickSavePath(suggestedFileName);
            if (path == null)
            {
                return null;
            }

            await using (var source = File.OpenRead(sourcePath))
            await using (var destination = File.Create(path))
            {
                await source.CopyToAsync(destination);
            }
            DownloadMark.Apply(path);
            return path;
        }

        /// <summary>
        /// The save dialog runs on the calling (UI) thread. The suggested name is cleaned first,
        /// because it comes from the mail.
        /// </summary>
        private static string? PickSavePath(string suggestedFileName)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save file",
                FileName = DownloadMark.CleanName(suggestedFileName, "file"),
                Filter = "All Files (*.*)|*.*",
                OverwritePrompt = true
            };

            return saveFileDialog.ShowDialog() == true ? saveFileDialog.FileName : null;
        }
    }
}
