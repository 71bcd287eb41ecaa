/*
 * Checks two pure text rules with no server involved. LogRedactor.Redact masks credential values
 * and removes lines carrying mail-body content, and DictationGrammar.Parse treats a phrase as a
 * command only when the assistant's name is present.
 */
using AlveNix.Core.Support;
using AlveNix.Core.Voice;
using Xunit;

namespace AlveNix.Tests;

/// <summary>Log redaction before a report leaves the machine, and the dictation grammar.</summary>
public class SupportAndVoiceRulesTests
{
    [Fact]
    public void LogRedactor_MasksSecretsAndWithholdsMailContent()
    {
        // Seven input lines go in and five come out: the "[Body]" line and the JSON line with a
        // non-empty body are dropped.
        var text = "login user=jane password=hunter2 status=ok\n"
                 + "retry token=Bearer abc123 status=401\n"
                 + "{\"access_token\":\"abc\",\"url\":\"/x\"}\n"
                 + "Authorization: Bearer eyJhbGci\n"
                 + "[Body] Dear Jane, the secret plan\n"
                 + "{\"body\":\"hello\"}\n"
                 + "{\"body\":\"\"}";
        var lines = LogRedactor.Redact(text).Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Only the password value is masked; the other key=value pairs on the line stay as
        // written.
        Assert.Equal("login user=jane password=*** status=ok", lines[0]);
        Assert.Equal("retry token=*** status=401", lines[1]);
        Assert.Equal("{\"access_token\":\"***\",\"url\":\"/x\"}", lines[2]);
        Assert.Equal("Authorization: ***", lines[3]);
        // A JSON body that is already empty is kept unchanged, since it carries no content.
        Assert.Equal("{\"body\":\"\"}", lines[4]);
        Assert.Equal(5, lines.Length);
    }

    [Fact]
    public void DictationGrammar_CommandsNeedTheAssistantName()
    {
        // Without the assistant's name, even text containing "stop" stays plain text.
        Assert.Equal(DictationControlKind.Text, DictationGrammar.Parse("please stop by the office").Kind);
        Assert.Equal(DictationControlKind.Stop, DictationGrammar.Parse("Astra, stop").Kind);

        var subject = DictationGrammar.Parse("hey astra subject quarterly report");
        Assert.Equal(DictationControlKind.Subject, subject.Kind);

        // A command at the end splits the phrase: the text before the name is kept, with the
        // trailing comma removed.
        var tail = DictationGrammar.Parse("See you tomorrow, astra stop");
        Assert.Equal(DictationControlKind.TextThenStop, tail.Kind);
        Assert.Equal("See you tomorrow", tail.Text);

        // Punctuation doesn't stop a confirmation from matching, while the name alone is not a
        // confirmation.
        Assert.True(DictationGrammar.IsConfirmation("Yes, send it!"));
        Assert.False(DictationGrammar.IsConfirmation("astra"));
    }
}
