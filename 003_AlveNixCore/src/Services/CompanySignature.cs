namespace AlveNix.Core.Services
{
    /// Represents the CompanySignature type.
    public sealed record CompanySignature(bool Enabled, string Html, bool AllowPersonalLine);

}
