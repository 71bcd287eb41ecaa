// Stand-in for MaterialDesignThemes.Wpf: the icon names the app uses. Each name is also a
// Material.Icons MaterialIconKind name, from which PackIcon takes the glyph's path data.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AutoFix,
    Close,
    ContentSave,
    Error,
    FormatAlignCenter,
    FormatAlignLeft,
    FormatAlignRight,
    FormatBold,
    FormatColorText,
    FormatItalic,
    FormatListBulleted,
    FormatListNumbered,
    FormatUnderline,
    HelpCircleOutline,
    Image,
    InformationOutline,
    Keyboard,
    Link,
    Lock,
    LockPlus,
    Paperclip,
    Send,
}
