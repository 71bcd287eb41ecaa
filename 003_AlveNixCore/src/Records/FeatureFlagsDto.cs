using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// The tenant's effective switches (GET /portal/api/v1/features/me). Every switch defaults to
/// Hidden, so a tenant that has never been switched on — or a payload that leaves one out — shows
/// nothing.
/// </summary>
public sealed class FeatureFlagsDto
{
    [JsonPropertyName("records")] public FeatureMode Records { get; set; } = FeatureMode.Hidden;
    [JsonPropertyName("recordsAi")] public FeatureMode RecordsAi { get; set; } = FeatureMode.Hidden;
    [JsonPropertyName("voiceAssistant")] public FeatureMode VoiceAssistant { get; set; } = FeatureMode.Hidden;
    [JsonPropertyName("dailyBriefing")] public FeatureMode DailyBriefing { get; set; } = FeatureMode.Hidden;
    [JsonPropertyName("jobWork")] public FeatureMode JobWork { get; set; } = FeatureMode.Hidden;
}
