using System.Text.Json.Serialization;

namespace AlveNix.Core.Models.Calendar;

/// <summary>
/// The times one person is already booked, for the event editor's availability check. The
/// person counterpart of <see cref="RoomBusyDto"/>.
/// </summary>
public class AttendeeBusyDto
{
    [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;

    /// <summary>Starts empty, so a person with nothing booked has no slots rather than null.</summary>
    [JsonPropertyName("busy")] public List<RoomBusySlot> Busy { get; set; } = new();
}
