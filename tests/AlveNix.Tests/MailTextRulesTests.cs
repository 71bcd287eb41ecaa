/*
 * Checks three static mail text helpers with fixed inputs. The recipient check reports the entries
 * it can't read as addresses. The quoted-trail code finds and folds earlier mail inside HTML. The
 * reading-pane code cleans HTML and adds a content policy. The tests share no state.
 */
using AlveNix.Core.Helper;
using Xunit;

namespace AlveNix.Tests;

/// <summary>Rules that sending and reading mail rest on: recipient checks, quoted trails, reading-pane HTML.</summary>
public class MailTextRulesTests
{
    [Fact]
    public void RecipientCheck_KeepsNamedAddressesAndReportsTheRest()
    {
        // The quoted name holding a comma stays whole across both ';' and ',' separators. What
        // comes back, in input order, is a bare name, a domain without a dot and an address ending
        // in a dot.
        var bad = RecipientCheck.Invalid("\"Doe, Jane\" <jane@example.com>; bob@example.org, Jane Doe, x@y, a@b.");
        Assert.Equal(new[] { "Jane Doe", "x@y", "a@b." }, bad);
        Assert.Empty(RecipientCheck.Invalid("   "));
    }

    [Fact]
    public void QuotedTrail_AnchorsOnTheAttributionLine()
    {
        var html = "<p>Thanks, see below</p><p>On Mon, Jane wrote:</p><blockquote>old</blockquote>";
        // The start is the attribution paragraph's text, ahead of the blockquote it introduces.
        Assert.Equal(html.IndexOf("On Mon", StringComparison.Ordinal), QuotedTrail.FindStart(html));
        Assert.Equal(-1, QuotedTrail.FindStart("<p>no quote here</p>"));
        // "on " inside a name before "wrote:" is not the attribution.
        var named = "<p>Thanks</p><p>On Mon, Jane Gordon wrote:</p><blockquote>old</blockquote>";
        Assert.Equal(named.IndexOf("On Mon", StringComparison.Ordinal), QuotedTrail.FindStart(named));
    }

    [Fact]
    public void QuotedTrail_FoldsTheTrailOnce()
    {
        var html = "<p>Fresh text</p><blockquote>older mail</blockquote>";
        var folded = QuotedTrail.FoldForReading(html);
        Assert.Contains("mx-quoted", folded);
        // Folding the folded output returns it unchanged, so a second pass adds no second wrapper.
        Assert.Equal(folded, QuotedTrail.FoldForReading(folded));
    }

    [Fact]
    public void EmailHtmlSafety_DropsScriptsAndAddsThePolicy()
    {
        var clean = EmailHtmlSafety.CleanReadingHtml("<p>hi</p><script>alert(1)</script><iframe src='x'></iframe>");
        Assert.DoesNotContain("<script", clean, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("<iframe", clean, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("hi", clean);

        Assert.StartsWith("<head><meta http-equiv=\"Content-Security-Policy\"", EmailHtmlSafety.WithReadingPolicy("<p>x</p>"));
        // A "<head>" that is only text in an attribute doesn't take the policy; the document's own head does.
        Assert.StartsWith("<head><meta http-equiv=", EmailHtmlSafety.WithReadingPolicy("<p title=\"<head>\">x</p>"));
        // When the document has a doctype and a head of its own, the policy meta goes first inside
        // that head.
        Assert.StartsWith("<!DOCTYPE html><html lang=\"en\"><head><meta http-equiv=",
            EmailHtmlSafety.WithReadingPolicy("<!DOCTYPE html><html lang=\"en\"><head><title>t</title></head><body>x</body></html>"));
        Assert.True(EmailHtmlSafety.HasRemoteContent("<img src=\"https://tracker.example/p.gif\">"));
        // An image source counts as remote content; a link's href does not.
        Assert.False(EmailHtmlSafety.HasRemoteContent("<a href=\"https://example.com\">link</a>"));
    }
}
