/*
 * Static font names, size choices and an email-address shape check, shared across the
 * ComposeWindow partial class.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlveNix.Core.Models;

namespace AlveNix.Desktop.Views;

public partial class ComposeWindow : Window
{
    private static readonly string[] Fonts = ["Helvetica Neue", "Arial", "Georgia", "Times New Roman", "Verdana", "Courier New", "Calibri", "Segoe UI"];
    private static readonly string[] Sizes = ["8", "10", "12", "14", "18", "24", "36"];
    private static readonly Regex LooksLikeAddress = new(@"^[^@\s<>]+@[^@\s<>]+\.[^@\s<>]+$", RegexOptions.Compiled);
}
