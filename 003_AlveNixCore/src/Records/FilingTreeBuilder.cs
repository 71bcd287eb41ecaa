/*
 * Turns master data into a display tree for choosing where to file. The tree has a root named for
 * the user and six areas in fixed order: recent filing locations, favourites, public, private
 * (holding a Recycle node and the archived workspaces), server-supplied recent lookups, and
 * collections. WorkspaceNode builds each workspace under an area, and AddChildFolders nests that
 * workspace's folders recursively, labelling job-linked folders with their job. The same workspace
 * can appear under several areas as separate nodes. Area counts are filled last, and Flatten walks
 * any finished tree.
 */
using System.Text.Json;

namespace AlveNix.Core.Records;

/// <summary>
/// Arranges master data as the filing tree: FAVOURITES, Public, Archived, Private, and each
/// Collection as its own section. Recent locations are a working view on top. Any workspace may carry
/// jobs (free-form or job-tracked), so the tree always offers workspaces and job folders.
/// </summary>
public static class FilingTreeBuilder
{
    public const string AreaRecent = "Recent Filing Locations";
    public const string AreaFavourites = "Favourite";
    public const string AreaPublic = "Public";
    public const string AreaPrivate = "Private";
    public const string AreaLookups = "Recent Lookups";
    public const string AreaCollections = "Collections";

    public static FilingTreeNode Build(MasterDataDto data, string userName, IReadOnlyList<RecentLocationDto>? recentLookups = null)
    {
        // Area titles are built from the configured workspace word, so a word like "Matter" yields
        // "Favourite Matters".
        var plural = Plural(data.WorkspaceWord);
        var root = new FilingTreeNode { Kind = "Root", Name = string.IsNullOrWhiteSpace(userName) ? "My filing" : userName, CanFile = false };

        var recent = new FilingTreeNode { Kind = "Area", Name = AreaRecent, CanFile = false };
        // Sorting newest first and taking 10 happens before the skip below, so fewer than 10
        // entries appear when some point at unknown or non-fileable workspaces.
        foreach (var loc in data.RecentLocations.OrderByDescending(x => x.LastUsedAt).Take(10))
        {
            var w = data.Workspace(loc.WorkspaceId);
            if (w is null || !w.CanFile) continue;
            recent.Children.Add(new FilingTreeNode
            {
                Kind = loc.FolderId is null ? "Workspace" : "Folder",
                Id = loc.FolderId ?? loc.WorkspaceId,
                WorkspaceId = loc.WorkspaceId,
                Name = string.IsNullOrWhiteSpace(loc.Path) ? data.PathOf(loc.WorkspaceId, loc.FolderId) : loc.Path,
                Path = data.PathOf(loc.WorkspaceId, loc.FolderId),
                CanFile = true
            });
        }
        root.Children.Add(recent);

        var favourites = new FilingTreeNode { Kind = "Area", Name = "Favourite " + plural, CanFile = false };
        foreach (var w in data.Workspaces.Where(x => x.IsFavourite).OrderBy(x => x.Name))
            favourites.Children.Add(WorkspaceNode(data, w));
        root.Children.Add(favourites);

        var publicArea = new FilingTreeNode { Kind = "Area", Name = "Public " + plural, CanFile = false };
        // Public means not private and open, so an archived workspace is left out here even when
        // it is not private.
        foreach (var w in data.Workspaces.Where(x => x.AccessType != WorkspaceAccessType.Private && x.Status == WorkspaceStatus.Open).OrderBy(x => x.Name))
            publicArea.Children.Add(WorkspaceNode(data, w));
        root.Children.Add(publicArea);

        var privateArea = new FilingTreeNode { Kind = "Area", Name = "Private " + plural, CanFile = false };
        privateArea.Children.Add(new FilingTreeNode { Kind = "Recycle", Name = "Recycle", CanFile = false });
        var archived = new FilingTreeNode { Kind = "Area", Name = "Archived " + plural, CanFile = false };
        // Archived takes any access type, so an archived public workspace lands under Private; the
        // private loop below excludes archived ones so they are not listed twice.
        foreach (var w in data.Workspaces.Where(x => x.Status == WorkspaceStatus.Archived).OrderBy(x => x.Name))
            archived.Children.Add(WorkspaceNode(data, w));
        privateArea.Children.Add(archived);
        foreach (var w in data.Workspaces.Where(x => x.AccessType == WorkspaceAccessType.Private && x.Status != WorkspaceStatus.Archived).OrderBy(x => x.Name))
            privateArea.Children.Add(WorkspaceNode(data, w));
        root.Children.Add(privateArea);

        var lookups = new FilingTreeNode { Kind = "Area", Name = AreaLookups, CanFile = false };
        // The server's recent lookups enrich what this device knows: first 10, paths via master data.
        foreach (var l in (recentLookups ?? Array.Empty<RecentLocationDto>()).Take(10))
        {
            // Lookups keep the caller's order rather than being sorted; unknown workspaces are
            // skipped, but ones that cannot be filed into still show with CanFile false.
            var w = data.Workspace(l.WorkspaceId);
            if (w is null) continue;
            lookups.Children.Add(new FilingTreeNode
            {
                Kind = "Lookup",
                Id = l.FolderId ?? l.WorkspaceId,
                WorkspaceId = l.WorkspaceId,
                Name = string.IsNullOrWhiteSpace(l.Path) ? data.PathOf(l.WorkspaceId, l.FolderId) : l.Path,
                Path = data.PathOf(l.WorkspaceId, l.FolderId),
                CanFile = w.CanFile
            });
        }
        root.Children.Add(lookups);

        var collections = new FilingTreeNode { Kind = "Area", Name = AreaCollections, CanFile = false };
        foreach (var c in data.Collections.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
        {
            var cnode = new FilingTreeNode { Kind = "Collection", Id = c.Id, Name = c.Name, CanFile = false };
            foreach (var w in data.Workspaces.Where(x => x.CollectionId == c.Id).OrderBy(x => x.Name))
                cnode.Children.Add(WorkspaceNode(data, w));
            // A collection's count is the number of its workspaces, not of folders beneath them.
            cnode.Count = cnode.Children.Count;
            collections.Children.Add(cnode);
        }
        root.Children.Add(collections);

        // Only top-level areas are visited; those still at zero get their direct child count. For
        // example, the private area with Recycle, Archived and three private workspaces gets 5.
        foreach (var area in root.Children)
            if (area.Count == 0) area.Count = area.Children.Count;

        return root;
    }

    private static FilingTreeNode WorkspaceNode(MasterDataDto data, WorkspaceDto w)
    {
        var node = new FilingTreeNode
        {
            Kind = "Workspace",
            Id = w.Id,
            WorkspaceId = w.Id,
            Name = w.Name,
            Path = data.PathOf(w.Id, null),
            CanFile = w.CanFile
        };

        // Any workspace may carry jobs (free-form or job-tracked); any workspace may contain folders,
        // independent of its job setting.
        var folders = data.Folders.Where(f => f.WorkspaceId == w.Id).ToList();
        {
            // Starting from a null parent lists top-level folders; a folder whose ParentId matches
            // no folder in the list is never reached.
            AddChildFolders(node, folders, null, w, data);
            // The count covers every folder of the workspace at any depth, so two top-level
            // folders with three subfolders between them give 5.
            node.Count = folders.Count;
        }
        return node;
    }

    private static void AddChildFolders(FilingTreeNode parent, List<FolderDto> folders, Guid? parentId, WorkspaceDto w, MasterDataDto data)
    {
        // Only job-tracked workspaces link folders to jobs, and if several jobs name the same
        // folder the first one wins.
        var jobsByFolder = w.IsJobWork ? w.Jobs.Where(j => j.FolderId is not null).GroupBy(j => j.FolderId!.Value).ToDictionary(g => g.Key, g => g.First()) : new Dictionary<Guid, JobMdDto>();
        // Plain folders sort first, then job folders. Within each group the key is the job number
        // or folder name, compared ignoring case, so "JOB-10" sorts before "job-2".
        foreach (var f in folders.Where(x => x.ParentId == parentId).OrderBy(x => jobsByFolder.ContainsKey(x.Id) ? 1 : 0).ThenBy(x => jobsByFolder.TryGetValue(x.Id, out var j) ? j.JobNo : x.Name, StringComparer.OrdinalIgnoreCase))
        {
            jobsByFolder.TryGetValue(f.Id, out var jobAt);
            var node = new FilingTreeNode
            {
                Kind = "Folder",
                Id = f.Id,
                WorkspaceId = w.Id,
                Name = jobAt is null ? f.Name : JobLabel(jobAt),
                Path = data.PathOf(w.Id, f.Id),
                CanFile = w.CanFile,
                JobNo = jobAt?.JobNo
            };
            // Recursing with this folder's id builds its subfolders, so nesting in the tree
            // follows the ParentId chains.
            AddChildFolders(node, folders, f.Id, w, data);
            parent.Children.Add(node);
        }
    }

    /// <summary>Job JobNo is the identity; a descriptive title follows it, unless the title
    /// merely repeats the job number.</summary>
    public static string JobLabel(JobMdDto job) =>
        !string.IsNullOrWhiteSpace(job.Title) && !job.Title.StartsWith(job.JobNo, StringComparison.OrdinalIgnoreCase)
            ? job.JobNo + " · " + job.Title
            : !string.IsNullOrWhiteSpace(job.Title) ? job.Title : job.JobNo;

    private static string Plural(string word)
    {
        // An empty or blank word yields the default "Workspaces".
        if (string.IsNullOrWhiteSpace(word)) return "Workspaces";
        // The 's' and 'x' checks are case-sensitive, while "ch" and "sh" ignore case; "Box" gives
        // "Boxes" and "Church" gives "Churches".
        if (word.EndsWith('s') || word.EndsWith('x') || word.EndsWith("ch", StringComparison.OrdinalIgnoreCase) || word.EndsWith("sh", StringComparison.OrdinalIgnoreCase)) return word + "es";
        // A consonant before a final y turns it into "ies" ("Company" becomes "Companies"), while
        // "Day" falls through to "Days".
        if (word.Length > 1 && word.EndsWith('y') && !"aeiou".Contains(char.ToLowerInvariant(word[^2]))) return word[..^1] + "ies";
        return word + "s";
    }

    /// <summary>
    /// Yields nodes lazily in depth-first pre-order, each parent before its children.
    /// </summary>
    public static IEnumerable<FilingTreeNode> Flatten(FilingTreeNode node)
    {
        yield return node;
        foreach (var child in node.Children)
            foreach (var n in Flatten(child))
                yield return n;
    }
}
