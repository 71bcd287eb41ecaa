using System.Globalization;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Services;

/// <summary>One (feature, unit) line of the portal's billing summary response.
/// JsonPropertyName makes each member explicit so deserialization can't depend on the
/// serializer's casing policy.</summary>
public sealed class PortalBillingFeature
{
    [JsonPropertyName("featureCode")] public string FeatureCode { get; set; } = string.Empty;
    [JsonPropertyName("unit")] public string Unit { get; set; } = string.Empty;
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
    [JsonPropertyName("costInr")] public decimal CostInr { get; set; }
}

/// <summary>Billing summary as returned by the portal.</summary>
public sealed class PortalBillingSummary
{
    [JsonPropertyName("billingTier")] public string? BillingTier { get; set; }
    /// <summary>"Trial" or "Active". Drives which panel the view shows.</summary>
    [JsonPropertyName("mode")] public string Mode { get; set; } = "Active";
    [JsonPropertyName("renewalDate")] public DateTimeOffset? RenewalDate { get; set; }
    [JsonPropertyName("creditInitialInr")] public decimal? CreditInitialInr { get; set; }
    [JsonPropertyName("creditRemainingInr")] public decimal? CreditRemainingInr { get; set; }
    [JsonPropertyName("creditUsedPercent")] public decimal? CreditUsedPercent { get; set; }
    [JsonPropertyName("creditLow")] public bool CreditLow { get; set; }
    [JsonPropertyName("monthUsageInr")] public decimal MonthUsageInr { get; set; }
    [JsonPropertyName("seatChargeInr")] public decimal? SeatChargeInr { get; set; }
    [JsonPropertyName("estimatedGstInr")] public decimal? EstimatedGstInr { get; set; }
    [JsonPropertyName("estimatedTotalInr")] public decimal? EstimatedTotalInr { get; set; }
    [JsonPropertyName("gstApplied")] public bool GstApplied { get; set; }
    [JsonPropertyName("storageUsedBytes")] public long StorageUsedBytes { get; set; }
    [JsonPropertyName("storageCapGb")] public int StorageCapGb { get; set; }
    [JsonPropertyName("byFeature")] public List<PortalBillingFeature> ByFeature { get; set; } = new();
}

/// <summary>Header-free plain-text lines for the Admin billing detail panel. GST shows
/// either as not applied or as an estimate.</summary>
public static class BillingSummaryFormatter
{
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    private static readonly Dictionary<string, string> FeatureLabels = new()
    {
        ["Recording"]     = "Call recording",
        ["Transcription"] = "Transcription",
        ["Mom"]           = "Minutes of meeting",
        ["AiAssist"]      = "AI assist",
        ["LiveCaptions"]  = "Live captions",
        ["VoiceStt"]      = "Voice assistant (speech)",
        ["VoiceTts"]      = "Voice replies"
    };

    /// <summary>
    /// en-IN groups digits in lakhs, so 1234567.5m shows as "₹12,34,567.50".
    /// </summary>
    private static string Inr(decimal v) => "₹" + v.ToString("N2", India);

    /// <summary>The panel is COMPLETE: credit, estimate and storage. Trial shows its credit
    /// view first; Active shows spend, seat charge and the estimate.</summary>
    public static IReadOnlyList<string> Lines(PortalBillingSummary b)
    {
        var lines = new List<string>();
        // Any Mode other than exactly "Trial", including a different casing or an empty string,
        // takes the Active branch.
        if (b.Mode == "Trial")
        {
            // The credit line needs both amounts; if either is missing it is left out entirely,
            // even when the percent is present.
            if (b.CreditRemainingInr is { } rem && b.CreditInitialInr is { } init)
                lines.Add($"Trial credit: {Inr(rem)} left of {Inr(init)}" +
                          $"{(b.CreditUsedPercent is { } pct ? $" ({pct:0}% used)" : "")}");
            if (b.CreditLow)
                lines.Add("Credit is running low — AI features switch off when it reaches zero.");
        }
        else
        {
            lines.Add("AI usage this month: " + Inr(b.MonthUsageInr));
            if (b.SeatChargeInr is { } seat)
                lines.Add("Seat charge: " + Inr(seat));
            lines.Add(!b.GstApplied
                ? "GST: not applied"
                : $"Estimated GST (18%): {Inr(b.EstimatedGstInr ?? 0)}");
            if (b.EstimatedTotalInr is { } total)
                lines.Add("Estimated next invoice: " + Inr(total));
        }
        // Usage for the month is shown in both modes.
        if (b.Mode == "Trial") lines.Add("AI usage this month: " + Inr(b.MonthUsageInr));
        // Features are listed most expensive first; unknown codes show their raw code as the
        // label.
        foreach (var f in b.ByFeature.OrderByDescending(x => x.CostInr))
            lines.Add($"  {(FeatureLabels.TryGetValue(f.FeatureCode, out var label) ? label : f.FeatureCode)}: "
                      + $"{f.Quantity.ToString("0.##", India)} {f.Unit} · {Inr(f.CostInr)}");
        // Bytes are divided by 1024³, e.g. 1610612736 bytes shows as "1.5 of 10 GB used".
        var gb = b.StorageUsedBytes / (1024.0 * 1024 * 1024);
        lines.Add($"Storage: {gb.ToString("0.##", India)} of {b.StorageCapGb} GB used");
        return lines;
    }
}
