using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Services;

/// <summary>
/// The Portal's answer to "may this user run the app, and at what level?" — a billing answer
/// (GET /portal/api/v1/me/registration). Everything defaults to the refusing side: a field the
/// Portal leaves out reads as not registered, not active and Blocked.
/// </summary>
public sealed class PortalRegistrationStatus
{
    /// <summary>The user holds this product's row in the Portal.</summary>
    [JsonPropertyName("isRegistered")] public bool IsRegistered { get; set; }

    /// <summary>The tenant's seat is active — it may use more than account-level features.</summary>
    [JsonPropertyName("isActive")] public bool IsActive { get; set; }

    /// <summary>
    /// What the subscription allows right now. A level this build doesn't know reads as Blocked,
    /// never as a level that lets more through.
    /// </summary>
    [JsonPropertyName("effectiveAccessLevel")]
    [JsonConverter(typeof(AccessLevelConverter))]
    public PortalAccessLevel EffectiveAccessLevel { get; set; } = PortalAccessLevel.Blocked;

    /// <summary>When a read-only period ends (mail is kept until then); null when none is running.</summary>
    [JsonPropertyName("readOnlyUntil")] public DateTimeOffset? ReadOnlyUntil { get; set; }

    /// <summary>Reads the level by name (any case) or number; anything else is Blocked.</summary>
    private sealed class AccessLevelConverter : JsonConverter<PortalAccessLevel>
    {
        public override PortalAccessLevel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String
                && Enum.TryParse<PortalAccessLevel>(reader.GetString(), ignoreCase: true, out var named)
                && Enum.IsDefined(named)
                && !int.TryParse(reader.GetString(), out _))
                return named;
            if (reader.TokenType == JsonTokenType.Number
                && reader.TryGetInt32(out var number)
                && Enum.IsDefined(typeof(PortalAccessLevel), number))
                return (PortalAccessLevel)number;
            // Arrays and objects are stepped over so the rest of the payload still reads.
            reader.Skip();
            return PortalAccessLevel.Blocked;
        }

        public override void Write(Utf8JsonWriter writer, PortalAccessLevel value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
