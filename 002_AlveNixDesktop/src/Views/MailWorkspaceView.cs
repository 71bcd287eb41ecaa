using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Material.Icons;
using System.Text.Json;

namespace AlveNix.Desktop.Views
{
    public partial class MailWorkspaceView : UserControl
    {
    }
}
