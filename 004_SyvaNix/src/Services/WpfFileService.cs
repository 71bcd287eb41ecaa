using Microsoft.Win32;
using AlveNix.Core.Interfaces;
using System.Threading.Tasks;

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
    }
}
