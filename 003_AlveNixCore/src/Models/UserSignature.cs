namespace AlveNix.Core.Models;

/// <summary>A personal signature of one mail account, as written by the signature editor.</summary>
public class UserSignature
{
    /// <summary>The account's address the signature belongs to.</summary>
    public string AccountEmail { get; set; } = string.Empty;
    public string SignatureName { get; set; } = string.Empty;
    public string? HtmlContent { get; set; }
    /// <summary>The signature the composer adds to new mail of this account.</summary>
    public bool IsDefault { get; set; }
}
