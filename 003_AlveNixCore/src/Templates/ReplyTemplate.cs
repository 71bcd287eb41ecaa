using System.Text.Json.Serialization;

namespace AlveNix.Core.Templates;

/// <summary>One saved reply. Company ones are provisioned by an admin and
/// read-only here; personal ones are the user's own.</summary>
public sealed class ReplyTemplate
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    [JsonPropertyName("body")]
    public string Body { get; set; } = "";

    /// <summary>True for admin-provisioned shared business templates.</summary>
    [JsonPropertyName("isCompany")]
    public bool IsCompany { get; set; }

    /// <summary>A short preview of the body for the management screen.</summary>
    [JsonIgnore]
    public string Preview => Body.Length <= 90
        ? Body.Replace('\n', ' ')
        : Body[..90].Replace('\n', ' ') + "…";

    /// <summary>Where the template comes from, for its status label —
    /// computed by the class itself so the UI never parses anything.</summary>
    [JsonIgnore]
    public string Kind => IsCompany ? "Company" : "Mine";
}
