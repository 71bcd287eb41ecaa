using System.Collections.ObjectModel;

namespace AlveNix.Core.Records;

/// <summary>
/// One row in the filing dialog's location chooser — an area, a place inside a binder
/// (folder / collection / recent / lookup), the recycle bin, or the inline "create" row.
/// Plain data plus expander, filed and selection state with change notification.
/// </summary>
public class FilingLocationNode : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The whole subtree is built eagerly and recursively, with each child one level deeper and
    /// linked back to this node as its parent.
    /// </summary>
    public FilingLocationNode(FilingTreeNode node, int depth, FilingLocationNode? parent = null)
    {
        Node = node;
        Depth = depth;
        Parent = parent;
        foreach (var c in node.Children)
            Children.Add(new FilingLocationNode(c, depth + 1, this));
    }

    public FilingTreeNode Node { get; }
    public FilingLocationNode? Parent { get; }
    public List<FilingLocationNode> Children { get; } = new();

    public int Depth { get; }

    // Pass-throughs keep the bindings flat.
    public string Name => Node.Name;
    public string Kind => Node.Kind;
    /// <summary>
    /// Falls back to the name when the node has no path, so the value is never null as long as Name
    /// is not null.
    /// </summary>
    public string Path => Node.Path ?? Node.Name;
    public Guid? Id => Node.Id;
    public Guid? WorkspaceId => Node.WorkspaceId;
    public bool CanFile => Node.CanFile;
    public bool HasChildren => Children.Count > 0;
    public int Count => Node.Count;
    /// <summary>True for a job — drawn with a toolbox glyph.</summary>
    public bool IsJob => Node.JobNo != null;
    /// <summary>Prefix shown before the name of a job; empty otherwise.</summary>
    public string Glyph => IsJob ? "🧰 " : string.Empty;
    public string DisplayName => Glyph + Name;

    /// <summary>
    /// Each depth level adds 14 units of indent; for example, depth 3 gives 42.
    /// </summary>
    public double Indent => Depth * 14;
    public bool IsCreate => Kind == "Create";

    /// <summary>Icon key for the row's kind.</summary>
    public string Icon => Kind switch
    {
        "Root" => "person",
        "Recycle" => "delete",
        "Collection" => "collection",
        "Folder" => "folder",
        "Recent" => "history",
        "Lookup" => "history",
        "Create" => "add",
        "Area" => "area",
        "Workspace" => CanFile ? "workspace" : "lock",
        _ => "folder"
    };

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
            // The expander glyph depends on this flag, so it has to be raised as well.
            OnPropertyChanged(nameof(ExpanderGlyph));
        }
    }

    /// <summary>Expander triangle — empty when this node has no children (keeps indentation aligned).</summary>
    public string ExpanderGlyph => HasChildren ? (IsExpanded ? "▾" : "▸") : string.Empty;

    /// <summary>
    /// The item this conversation is already filed in — shown locked but still
    /// expandable so the user can see where it lives.
    /// </summary>
    private bool _isAlreadyFiled;
    public bool IsAlreadyFiled
    {
        get => _isAlreadyFiled;
        set
        {
            if (_isAlreadyFiled == value) return;
            _isAlreadyFiled = value;
            OnPropertyChanged(nameof(IsAlreadyFiled));
            // Raising this keeps the selectable state in step, because it depends on this flag.
            OnPropertyChanged(nameof(IsSelectableTarget));
        }
    }

    /// <summary>Whether this node can be chosen as the filing target — not if already filed.</summary>
    public bool IsSelectableTarget => CanFile && !IsAlreadyFiled;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>This node plus every descendant, pre-order — for rendering into the location list.</summary>
    public IEnumerable<FilingLocationNode> Flatten()
    {
        // The list is built lazily and recursively, so each enumeration walks the live Children
        // lists again.
        yield return this;
        foreach (var child in Children)
            foreach (var d in child.Flatten())
                yield return d;
    }

    /// <summary>Expand every ancestor so this node is actually visible in the tree (used to reveal recents).</summary>
    public void ExpandAncestors()
    {
        // Starts at the parent, so the node's own expanded state is left unchanged.
        for (var p = Parent; p != null; p = p.Parent)
            p.IsExpanded = true;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}
