using System.ComponentModel;

namespace AlveNix.Core.Models.Calendar;

/// <summary>
/// API отказал в обновлении события календаря.
/// </summary>
public sealed class CalendarRefusedException : Exception
{
    public CalendarRefusedException(string message) : base(message) { }
}

/// <summary>
/// Выбор переговорной; <see cref="Id"/> == null означает «No room».
/// </summary>
public sealed class RoomChoice : INotifyPropertyChanged
{
    public string  Name     { get; init; } = "No room";
    public Guid?   Id       { get; init; }   // null = None
    public int?    Capacity { get; init; }
    public string? Where    { get; init; }

    /// <summary>
    /// Three states: null means unknown and shows no free or booked suffix in Label.
    /// </summary>
    private bool? _isFree;          // null = не загружено / неизвестно
    public  bool? IsFree
    {
        get => _isFree;
        set
        {
            // The setter raises events even when the value is unchanged, so every assignment makes
            // bound views re-read IsFree and Label.
            _isFree = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFree)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));  // бейдж обновляется вместе с ячейкой
        }
    }

    /// <summary>
    /// A null Id always gives "No room", whatever Name holds; otherwise, for example, capacity 8
    /// and free gives "Name · 8 seats — free".
    /// </summary>
    public string Label => Id is null        ? "No room"
                        : $"{Name}" +
                          (Capacity is { } c ? $" · {c} seats" : "") +
                          (IsFree   is { } f ? (f ? " — free" : " — booked") : "");
    public override string ToString() => Label;
    public event PropertyChangedEventHandler? PropertyChanged;
}
