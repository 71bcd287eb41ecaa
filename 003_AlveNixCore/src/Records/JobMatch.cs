namespace AlveNix.Core.Records;

using System.Text.RegularExpressions;

/// <summary>
/// Finds the job an inbound email is about, so the user isn't asked which case file it joins.
///
/// Deliberately an exact-token match and nothing cleverer. It pulls "PO 12345678" out of a subject
/// by pattern; it never infers a job from who sent the mail or from a colleague's recent
/// activity. A false link would file a client's PDF under the wrong case file – the same failure
/// mode as the wrong folder, one level up. When there's any doubt no hit is returned and the
/// caller falls back to the normal add-to-workspace picker.
///
/// It must not hit the network: it reads only the workspaces it is given.
/// </summary>
public static class JobMatch
{
    /// <summary>
    /// Returns null on blank text, on no match, and on matches that resolve to more than one
    /// distinct job id.
    /// </summary>
    public static Hit? Find(string text, IEnumerable<WorkspaceDto> workspaces)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var hits = new List<Hit>();
        // Only job workspaces the user can file into are searched, so a match is never offered for
        // a case file the caller could not use.
        foreach (var ws in workspaces.Where(w => w.IsJobWork && w.CanFile))
        {
            foreach (var job in ws.Jobs)
            {
                foreach (var token in new[] { ("PO number", job.ClientPoNo), ("job", job.JobNo) }
                                    .Concat(job.References.Select(r => ("reference", r))))
                {
                    var value = token.Item2?.Trim();

                    // Short tokens match everything. Requiring four characters keeps "1" or "GB" from
                    // grabbing whichever job was registered first.
                    if (string.IsNullOrEmpty(value) || value!.Length < 4) continue;

                    // The lookarounds require a non-alphanumeric edge on both sides, so "12345"
                    // does not match inside "PO123456" or "A12345B"; Escape keeps dots or slashes
                    // in a reference literal.
                    if (!Regex.IsMatch(text, @"(?<![A-Za-z0-9])" + Regex.Escape(value) + @"(?![A-Za-z0-9])",
                                       RegexOptions.IgnoreCase)) continue;

                    hits.Add(new Hit(ws, job, $"{token.Item1} {value}"));
                    // One hit per job is enough; stopping here means a job matched by both its PO
                    // and job number still counts once.
                    break;
                }
            }
        }

        // Two jobs sharing a number is a data problem, not something to guess between.
        return hits.Select(h => h.Job.Id).Distinct().Count() == 1 ? hits[0] : null;
    }

    public sealed record Hit(WorkspaceDto Workspace, JobMdDto Job, string MatchedOn);
}
