/*
 * Lists each room's busy periods as UTC start/end slots keyed by room id.
 */
namespace AlveNix.Core.Models.Calendar;

public class RoomBusySlot
{
    public DateTime StartTimeUtc { get; set; }
    public DateTime EndTimeUtc { get; set; }
}

public class RoomBusyDto
{
    public Guid RoomId { get; set; }
    public List<RoomBusySlot> Busy { get; set; } = new();
}
