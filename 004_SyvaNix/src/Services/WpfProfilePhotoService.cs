/*
 * Lets the user choose an image file, crop it in a modal PhotoCropWindow, and get the window's
 * JPEG bytes back. Cancelling either window returns null. Both dialogs run synchronously on the
 * calling thread, so the Task is already complete when it is returned.
 */
using AlveNix.Core.Interfaces;
using SyvaNix.Views;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace SyvaNix.Services;

public class WpfProfilePhotoService : IProfilePhotoService
{
    public Task<byte[]?> PickAndCropAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Profile Photo",
            Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
            return Task.FromResult<byte[]?>(null);

        var cropWindow = new PhotoCropWindow(dialog.FileName);
        var result = cropWindow.ShowDialog();
        return Task.FromResult(result == true ? cropWindow.ResultJpegBytes : null);
    }
}
