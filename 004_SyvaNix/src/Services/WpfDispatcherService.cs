/*
 * Implements IDispatcherService for WPF. It runs actions on the application's UI dispatcher,
 * either blocking or queued, and asks WPF to re-check command state. It registers collections for
 * cross-thread binding and opens the Windows emoji panel by sending key events through user32.
 * Every member except the emoji call goes through Application.Current.
 */
using AlveNix.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows; // Needed for Application.Current
using System.Threading.Tasks;

namespace SyvaNix.Services
{
    public class WpfDispatcherService : IDispatcherService
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        public void Invoke(Action action)
        {
            // In pure WPF, we access the global Dispatcher directly!
            System.Windows.Application.Current.Dispatcher.Invoke(action);
        }

        public Task InvokeAsync(Action action)
        {
            // The returned Task completes once the queued action has run on the UI thread.
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(action).Task;
        }

        public void ShowEmojiPicker()
        {
            // Simulate pressing Win + .
            const byte VK_LWIN = 0x5B;
            const byte VK_OEM_PERIOD = 0xBE;
            const uint KEYEVENTF_KEYUP = 0x0002;

            // Both keys go down before either is released, and they are released in reverse order,
            // so Windows sees them as one chord.
            keybd_event(VK_LWIN, 0, 0, 0);
            keybd_event(VK_OEM_PERIOD, 0, 0, 0);
            keybd_event(VK_OEM_PERIOD, 0, KEYEVENTF_KEYUP, 0);
            keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, 0);
        }

        public void RefreshUI()
        {
            // Makes WPF query CanExecute again on commands listening to RequerySuggested, such as
            // RelayCommandWPF.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        // For a WPF client, we can tap directly into native WPF BindingOperations!
        public void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject)
        {
            // Code must lock on lockObject when it changes the collection from another thread, so
            // that bindings can read it safely.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(collection, lockObject);
        }

    }
}
