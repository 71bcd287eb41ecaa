/*
 * Copies one raw message into an mbox stream. WriteMessageAsync writes a "From " separator line,
 * then collects the message's bytes into a line until each '\n'. FlushLineAsync writes each line,
 * adding one '>' when the line, after any leading '>' characters, starts with "From ".
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// Writes RFC 5322 messages as an mbox stream (Thunderbird’s ImportExportTools NG
    /// and Apple Mail read this): each message preceded by a
    /// “From ” separator and with body lines that would be mistaken for another
    /// separator quoted with ">".
    /// </summary>
    public static class MboxWriter
    {
        private static readonly byte[] From = Encoding.ASCII.GetBytes("From ");

        public static async Task WriteMessageAsync(Stream raw, Stream output, DateTimeOffset date, CancellationToken ct)
        {
            // The separator uses the fixed asctime-style layout, in UTC and invariant culture,
            // whatever the local settings.
            var separator = "From MAILER-DAEMON " + date.UtcDateTime.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture) + "\n";
            await output.WriteAsync(Encoding.ASCII.GetBytes(separator), ct);

            var line = new MemoryStream();
            var buffer = new byte[64 * 1024];
            // Starts as '\n' so that an empty message gets only the closing blank line.
            byte last = (byte)'\n';
            int read;
            while ((read = await raw.ReadAsync(buffer, ct)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    line.WriteByte(buffer[i]);
                    if (buffer[i] == (byte)'\n')
                        await FlushLineAsync(line, output, ct);
                }
                last = buffer[read - 1];
            }
            if (line.Length > 0)
                await FlushLineAsync(line, output, ct);
            // Ends the last line if the message lacked a final newline. The blank line written
            // next separates this message from the next one.
            if (last != (byte)'\n')
                output.WriteByte((byte)'\n');
            output.WriteByte((byte)'\n');
        }

        private static async Task FlushLineAsync(MemoryStream line, Stream output, CancellationToken ct)
        {
            // GetBuffer avoids a copy, but only its first Length bytes belong to the current line.
            var bytes = line.GetBuffer();
            var length = (int)line.Length;

            // For example, ">>From x" becomes ">>>From x", so a reader that strips one '>'
            // restores the line.
            int quotes = 0;
            while (quotes < length && bytes[quotes] == '>') quotes++;
            if (length - quotes >= From.Length && bytes.AsSpan(quotes, From.Length).SequenceEqual(From))
                output.WriteByte((byte)'>');

            await output.WriteAsync(bytes.AsMemory(0, length), ct);
            line.SetLength(0);
        }
    }
}
