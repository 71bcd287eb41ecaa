using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using AlveNix.Core.Helper;
using AlveNix.Core.Services;

namespace AlveNix.Desktop.Views;

/// <summary>
/// The value converters the views share, as static fields so XAML reaches them through
/// <c>{x:Static Conv.X}</c> and code through <c>Conv.X</c>.
/// </summary>
public static class Conv
{
    // ---- brushes -------------------------------------------------------------------------------

    /// <summary>A "#RRGGBB" (or "#AARRGGBB") string as a brush; nothing for an empty or bad value.</summary>
    public static readonly IValueConverter HexBrush =
        new FuncValueConverter<string?, IBrush?>(hex => ParseBrush(hex));

    /// <summary>A category name as the badge colour Core gives it.</summary>
    public static readonly IValueConverter CategoryBrush =
        new FuncValueConverter<string?, IBrush?>(c => ParseBrush(MlEngineApiService.GetCategoryColor(c)));

    /// <summary>A sender as an avatar colour; the same sender always gets the same colour.</summary>
    public static readonly IValueConverter AvatarBrush =
        new FuncValueConverter<string?, IBrush?>(from => ParseBrush(AvatarColor(from)));

    /// <summary>The dot of a job work item: red when overdue, grey otherwise.</summary>
    public static readonly IValueConverter OverdueDot =
        new FuncValueConverter<bool, IBrush?>(overdue => ParseBrush(overdue ? "#D93025" : "#9AA0A6"));

    /// <summary>A picture file on this device as an image; nothing when there is no such file.</summary>
    public static readonly IValueConverter FileBitmap =
        new FuncValueConverter<string?, IImage?>(p => File.Exists(p) ? new Avalonia.Media.Imaging.Bitmap(p) : null);

    // ---- text ----------------------------------------------------------------------------------

    /// <summary>The display name of a "Name &lt;address&gt;" sender.</summary>
    public static readonly IValueConverter SenderName =
        new FuncValueConverter<string?, string>(EmailAddressDisplayHelper.GetDisplayName);

    /// <summary>The first letter of a sender's display name, upper case; "?" when there is none.</summary>
    public static readonly IValueConverter SenderInitial =
        new FuncValueConverter<string?, string>(raw =>
        {
            var name = EmailAddressDisplayHelper.GetDisplayName(raw);
            var first = name.FirstOrDefault(char.IsLetterOrDigit);
            return first == default ? "?" : char.ToUpper(first, CultureInfo.CurrentCulture).ToString();
        });

    /// <summary>A category name without quotes or leading symbols.</summary>
    public static readonly IValueConverter CleanCategory =
        new FuncValueConverter<string?, string>(MlEngineApiService.CleanCategory);

    /// <summary>A list date: the time today, the weekday within the week, else the day.</summary>
    public static readonly IValueConverter ShortDate =
        new FuncValueConverter<DateTime, string>(date =>
        {
            if (date == default) return string.Empty;
            var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
            var today = DateTime.Today;
            if (local.Date == today) return local.ToString("HH:mm", CultureInfo.CurrentCulture);
            if (local.Date > today.AddDays(-7) && local.Date < today) return local.ToString("ddd", CultureInfo.CurrentCulture);
            return local.Year == today.Year
                ? local.ToString("d MMM", CultureInfo.CurrentCulture)
                : local.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
        });

    /// <summary>The words for one of the list's sort orders ("DateDesc" is "Newest first").</summary>
    public static readonly IValueConverter SortLabel =
        new FuncValueConverter<string?, string>(order => order switch
        {
            "DateAsc" => "Oldest first",
            "SenderAsc" => "Sender (A–Z)",
            "SenderDesc" => "Sender (Z–A)",
            "SubjectAsc" => "Subject (A–Z)",
            "SubjectDesc" => "Subject (Z–A)",
            _ => "Newest first",
        });

    /// <summary>The separator between the account tag and the subject, only while the tag shows.</summary>
    public static readonly IValueConverter AccountTagGap =
        new FuncValueConverter<bool, string>(shown => shown ? "  ·  " : string.Empty);

    /// <summary>A byte count as "12 KB" / "3.4 MB".</summary>
    public static readonly IValueConverter FileSize =
        new FuncValueConverter<long, string>(FormatBytes);

    /// <summary>An attachment's byte count, as <see cref="FileSize"/>.</summary>
    public static readonly IValueConverter AttachmentSize = FileSize;

    /// <summary>The file name of a path.</summary>
    public static readonly IValueConverter FileNameOnly =
        new FuncValueConverter<string?, string>(path => string.IsNullOrEmpty(path) ? string.Empty : Path.GetFileName(path));

    /// <summary>The collapse chevron: pointing right while collapsed, down while open.</summary>
    public static readonly IValueConverter Chevron =
        new FuncValueConverter<bool, string>(collapsed => collapsed ? "▸" : "▾");

    /// <summary>Where a message in its own window came from.</summary>
    public static readonly IValueConverter ViewerSource =
        new FuncValueConverter<object?, string>(origin => origin switch
        {
            true => "Opened from the Records Vault",
            false => "Opened from your mailbox",
            null => string.Empty,
            _ => origin.ToString() ?? string.Empty,
        });

    // ---- state ---------------------------------------------------------------------------------

    /// <summary>True for a text or collection with something in it.</summary>
    public static readonly IValueConverter NotEmpty =
        new FuncValueConverter<object?, bool>(v => !IsNothing(v));

    /// <summary>True for nothing: null, "", an empty collection or a count of 0.</summary>
    public static readonly IValueConverter IsEmpty =
        new FuncValueConverter<object?, bool>(IsNothing);

    /// <summary>True (bold) or false (normal) as a font weight.</summary>
    public static readonly IValueConverter BoolBold =
        new FuncValueConverter<bool, FontWeight>(bold => bold ? FontWeight.Bold : FontWeight.Normal);

    /// <summary>An icon name as a Material icon; a plain file icon for an unknown name.</summary>
    public static readonly IValueConverter IconKind =
        new FuncValueConverter<string?, MaterialIconKind>(name =>
            Enum.TryParse<MaterialIconKind>(name, true, out var kind) ? kind : MaterialIconKind.FileDocument);

    /// <summary>A file name's icon by its extension.</summary>
    public static readonly IValueConverter AttachmentIcon =
        new FuncValueConverter<string?, MaterialIconKind>(name => Path.GetExtension(name ?? string.Empty).ToLowerInvariant() switch
        {
            ".pdf" => MaterialIconKind.FilePdfBox,
            ".doc" or ".docx" or ".odt" or ".rtf" => MaterialIconKind.FileWordBox,
            ".xls" or ".xlsx" or ".ods" or ".csv" => MaterialIconKind.FileExcelBox,
            ".ppt" or ".pptx" or ".odp" => MaterialIconKind.FilePowerpointBox,
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".heic" or ".svg" => MaterialIconKind.FileImage,
            ".zip" or ".7z" or ".rar" or ".gz" or ".tar" => MaterialIconKind.FolderZip,
            ".mp3" or ".wav" or ".m4a" or ".ogg" => MaterialIconKind.FileMusic,
            ".mp4" or ".mov" or ".avi" or ".mkv" => MaterialIconKind.FileVideo,
            _ => MaterialIconKind.FileDocument,
        });

    // ---- layout --------------------------------------------------------------------------------

    /// <summary>
    /// A left indent: a whole number is a nesting level (14 px each), any other number is already
    /// in pixels.
    /// </summary>
    public static readonly IValueConverter IndentMargin =
        new FuncValueConverter<object?, Thickness>(v => v switch
        {
            int level => new Thickness(level * 14, 0, 0, 0),
            double px => new Thickness(px, 0, 0, 0),
            Thickness t => t,
            _ => default,
        });

    /// <summary>The wide layout's sender column: a share of the list's width, kept between 140 and 260.</summary>
    public static readonly IValueConverter SenderColumn =
        new FuncValueConverter<double, double>(listWidth => Math.Clamp(listWidth * 0.25, 140, 260));

    // ---- two-way date and time for the pickers -------------------------------------------------

    /// <summary>A DateTime as the picker's nullable date; clearing the picker changes nothing.</summary>
    public static readonly IValueConverter NullableDate = new TwoWay(
        v => v is DateTime d ? d : null,
        v => v is DateTime d ? d : v is DateTimeOffset o ? o.DateTime : BindingOperations.DoNothing);

    /// <summary>
    /// A DateTime's time of day for a TimePicker. Back, the time comes as a DateTime of year 1, which
    /// the view models read as "the time only, keep the day".
    /// </summary>
    public static readonly IValueConverter TimeOfDay = new TwoWay(
        v => v is DateTime d ? d.TimeOfDay : null,
        v => v is TimeSpan t ? DateTime.MinValue + t : BindingOperations.DoNothing);

    /// <summary>"0 B", "512 B", "12 KB", "3.4 MB", "1.2 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{Math.Max(bytes, 0)} B";
        double kb = bytes / 1024d;
        if (kb < 1024) return $"{kb:0} KB";
        double mb = kb / 1024d;
        if (mb < 1024) return mb < 10 ? $"{mb:0.0} MB" : $"{mb:0} MB";
        return $"{mb / 1024d:0.0} GB";
    }

    private static IBrush? ParseBrush(string? hex)
        => !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex.Trim(), out var color)
            ? new ImmutableSolidColorBrush(color)
            : null;

    /// <summary>Avatar fills, picked by a hash that stays the same between runs.</summary>
    private static readonly string[] AvatarColors =
    {
        "#1A73E8", "#D93025", "#188038", "#E37400", "#9334E6", "#007B83", "#C5221F", "#3F51B5",
    };

    private static string AvatarColor(string? sender)
    {
        var key = EmailAddressDisplayHelper.GetDisplayName(sender).ToLowerInvariant();
        uint h = 2166136261;
        foreach (var c in key) h = (h ^ c) * 16777619;
        return AvatarColors[h % (uint)AvatarColors.Length];
    }

    private static bool IsNothing(object? v) => v switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        int n => n == 0,
        ICollection c => c.Count == 0,
        IEnumerable e => !e.Cast<object>().Any(),
        _ => false,
    };

    private sealed class TwoWay : IValueConverter
    {
        private readonly Func<object?, object?> _to;
        private readonly Func<object?, object?> _back;

        public TwoWay(Func<object?, object?> to, Func<object?, object?> back)
        {
            _to = to;
            _back = back;
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => _to(value);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => _back(value);
    }
}
