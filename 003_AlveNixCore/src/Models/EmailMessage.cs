/*
 * Holds one mail message as it moves between fetch, local storage (SQLite and LiteDB attributes)
 * and data-bound views, raising change notifications for display-derived properties whenever their
 * source fields change. The body is kept twice: plaintext in memory, and the exact ciphertext read
 * from storage when it arrived encrypted, so `StoredBody` can write it back unchanged. Filing
 * state is a set of placements persisted as JSON, mirrored into scalar columns for the newest
 * placement and into a lazily built observable collection for the view. `KeepLocalStateFrom`,
 * `CopyFilingStateFrom` and `TakeBodyFrom` merge a freshly fetched instance with one already held,
 * so locally earned state survives an upsert.
 */
using AlveNix.Core.Helper;
using AlveNix.Core.Records;
using AlveNix.Core.Security;
using AlveNix.Core.Security.SMime;
using AlveNix.Core.Services;
using AlveNix.Core.enums;
using LiteDB;
using SQLite;
using MimeKit;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AlveNix.Core.Models
{
    public class EmailMessage : INotifyPropertyChanged
    {
        /// <summary>
        /// Primary key for both stores; normally produced by `GenerateId` from account, folder and
        /// uid.
        /// </summary>
        [BsonId]
        [PrimaryKey]
        public string Id { get; set; } = string.Empty;
        [Indexed]
        public uint Uid { get; set; }
        [Indexed]
        public string AccountId { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string From { get; set; } = string.Empty;
        private string _to = string.Empty;
        public string To
        {
            get => _to;
            set { _to = value; OnPropertyChanged(nameof(To)); OnPropertyChanged(nameof(ToDisplay)); }
        }
        /// <summary>
        /// Derived from `_to`, so the `To` setter raises both names; excluded from every store and
        /// from JSON.
        /// </summary>
        [Ignore, BsonIgnore, JsonIgnore]
        public string ToDisplay => EmailAddressDisplayHelper.TidyList(_to);
        public string Preview { get; set; } = string.Empty;
        private string _body = string.Empty;
        /// <summary>
        /// Ciphertext exactly as loaded from storage, or null when the body was stored unencrypted
        /// or has since been replaced in memory.
        /// </summary>
        private string? _lockedStoredBody;

        /// <summary>
        /// Excluded from SQLite; `StoredBody` is mapped to the Body column instead.
        /// </summary>
        [Ignore]
        public string Body
        {
            get => _body;
            set
            {
                _body = value;
                // Raising the three security properties matters because each one reparses `_body`.
                _lockedStoredBody = null;            // no longer reflect what storage holds
                OnPropertyChanged(nameof(Body));
                OnPropertyChanged(nameof(SecurityNote));
                OnPropertyChanged(nameof(HasSecurityNote));
                OnPropertyChanged(nameof(SecurityNoteIsWarning));
            }
        }

        /// <summary>
        /// `SMimeMarker.Read` yields a (note, trouble) pair parsed from the body; a null note
        /// becomes the empty string.
        /// </summary>
        [Ignore, BsonIgnore, JsonIgnore]
        public string SecurityNote => SMimeMarker.Read(_body) is (var note, _) ? note ?? string.Empty : string.Empty;

        [Ignore, BsonIgnore, JsonIgnore]
        public bool HasSecurityNote => SecurityNote.Length > 0;

        [Ignore, BsonIgnore, JsonIgnore]
        public bool SecurityNoteIsWarning => SMimeMarker.Read(_body) is (_, var trouble) && trouble;

        /// <summary>
        /// True when there is body text or a loaded ciphertext, so an encrypted body that decrypted
        /// to nothing still counts as present.
        /// </summary>
        [Ignore, BsonIgnore, JsonIgnore]
        public bool HasStoredBody => !string.IsNullOrEmpty(_body) || _lockedStoredBody != null;

        // Adopt what a freshly fetched same-uid instance found.
        public void TakeBodyFrom(EmailMessage other)
        {
            _body = other._body;
            _lockedStoredBody = other._lockedStoredBody;
            OnPropertyChanged(nameof(Body));
            OnPropertyChanged(nameof(SecurityNote));
            OnPropertyChanged(nameof(HasSecurityNote));
            OnPropertyChanged(nameof(SecurityNoteIsWarning));
        }

        // This is what must go to storage, not Body itself: a message in a
        // protected folder must be ciphertext on disk even while its in-memory Body
        // is the plaintext we decrypted.
        [Column(nameof(Body)), BsonIgnore, JsonIgnore]
        public string StoredBody
        {
            // With a lock the loaded ciphertext is returned untouched instead of being encrypted
            // again; otherwise the current plaintext goes through `FieldCipher.Encrypt`.
            get => _lockedStoredBody ?? FieldCipher.Encrypt(_body);
            set
            {
                // `Decrypt` reports whether the stored value was encrypted; only then is the
                // original string kept as the lock, so a load followed by a save writes back what
                // was read.
                _body = FieldCipher.Decrypt(value, out bool encrypted);
                _lockedStoredBody = encrypted ? value : null;
                OnPropertyChanged(nameof(Body));
            }
        }
        private bool _isRead;
        public bool IsRead
        {
            get => _isRead;
            set
            {
                if (_isRead != value)
                {
                    _isRead = value;
                    OnPropertyChanged(nameof(IsRead));
                }
            }
        }
        private bool _hasAttachments;
        public bool HasAttachments
        {
            get => _hasAttachments;
            set
            {
                if (_hasAttachments != value)
                {
                    _hasAttachments = value;
                    OnPropertyChanged(nameof(HasAttachments));
                }
            }
        }
        /// <summary>
        /// Requires `AccountId`, `FolderPath` and `Uid` to be set first.
        /// </summary>
        public void GenerateId()
        {
            Id = BuildId(AccountId, FolderPath, Uid);
        }
        /// <summary>
        /// SQLite keeps attachments through `AttachmentsJson`; the collection is never null after
        /// construction.
        /// </summary>
        [SQLite.Ignore]
        public ObservableCollection<AttachmentInfo> Attachments { get; set; }
        private bool _isSelected;
        [BsonIgnore]
        [SQLite.Ignore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// SQLite-only column: the getter serializes the current collection, and a null or empty
        /// value leaves the existing collection in place instead of clearing it.
        /// </summary>
        [BsonIgnore]
        public string AttachmentsJson
        {
            get => JsonSerializer.Serialize(Attachments);
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Attachments = JsonSerializer.Deserialize<ObservableCollection<AttachmentInfo>>(value)
                                  ?? new ObservableCollection<AttachmentInfo>();
                }
            }
        }
        /// <summary>
        /// For example account "a1", folder "INBOX", uid 42 gives "a1_INBOX_42"; with an empty
        /// account it gives "INBOX_42".
        /// </summary>
        public static string BuildId(string accountId, string folderPath, uint uid)
        {
            return !string.IsNullOrEmpty(accountId) ? $"{accountId}_{folderPath}_{uid}" : $"{folderPath}_{uid}";
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public EmailMessage()
        {
            Attachments = new ObservableCollection<AttachmentInfo>();
        }
        private string _category = string.Empty;
        private string _categoryColor = string.Empty;
        public string Category
        {
            get => _category;
            set { _category = value; OnPropertyChanged(nameof(Category)); }
        }
        public string CategoryColor
        {
            get
            {
                // An explicit stored color is used unless it is empty or one of these two values,
                // which fall through to the service lookup by category.
                if (!string.IsNullOrEmpty(_categoryColor) && _categoryColor != "#CCCCCC" && _categoryColor != "#757575")
                    return _categoryColor;
                // Delegate to the API service so the color matches the category list.
                return MlEngineApiService.GetCategoryColor(Category);
            }
            set { _categoryColor = value; OnPropertyChanged(nameof(CategoryColor)); }
        }
        public bool IsMaximized { get; set; }
        public string? EmbeddingJson { get; set; }

        [SQLite.Ignore]
        public float[]? Embedding { get; set; }

        [SQLite.Ignore]
        [LiteDB.BsonIgnore]
        [JsonIgnore]
        public string? CcDisplay => _cc != null ? EmailAddressDisplayHelper.TidyList(_cc) : null;

        private string? _cc;
        public string? Cc
        {
            get => _cc;
            set { _cc = value; OnPropertyChanged(nameof(Cc)); OnPropertyChanged(nameof(CcDisplay)); }
        }

        private string? _bcc;
        public string? Bcc
        {
            get => _bcc;
            set { _bcc = value; OnPropertyChanged(nameof(Bcc)); }
        }

        [Indexed]
        public string? MessageId { get; set; }

        public string? InReplyTo { get; set; }

        public string? References { get; set; }

        public DateTime ReceivedDate { get; set; }

        public bool IsBodyDownloaded { get; set; }

        public DateTime? ScheduledAt { get; set; }

        public SendStatus Status { get; set; }

        public int RetryCount { get; set; }

        private bool _isHighPriority;
        public bool IsHighPriority
        {
            get => _isHighPriority;
            set { _isHighPriority = value; OnPropertyChanged(nameof(IsHighPriority)); }
        }

        private bool _isLikelyMeeting;
        public bool IsLikelyMeeting
        {
            get => _isLikelyMeeting;
            set { _isLikelyMeeting = value; OnPropertyChanged(nameof(IsLikelyMeeting)); }
        }

        private bool _hasDeadline;
        public bool HasDeadline
        {
            get => _hasDeadline;
            set { _hasDeadline = value; OnPropertyChanged(nameof(HasDeadline)); }
        }

        public DateTime? DeadlineDueUtc { get; set; }

        public string? DeadlineAction { get; set; }

        public string? DeadlineKind { get; set; }

        public bool DeadlineDismissed { get; set; }

        public DateTime? DeadlineAnalyzedAt { get; set; }

        public bool DeadlineFromFullBody { get; set; }

        private bool _isConfidential;
        public bool IsConfidential
        {
            get => _isConfidential;
            set { _isConfidential = value; OnPropertyChanged(nameof(IsConfidential)); }
        }

        private bool _isReadReceiptRequested;
        public bool IsReadReceiptRequested
        {
            get => _isReadReceiptRequested;
            set { _isReadReceiptRequested = value; OnPropertyChanged(nameof(IsReadReceiptRequested)); }
        }

        private bool _isEncrypted;
        public bool IsEncrypted
        {
            get => _isEncrypted;
            set { _isEncrypted = value; OnPropertyChanged(nameof(IsEncrypted)); }
        }

        private bool _isSigned;
        public bool IsSigned
        {
            get => _isSigned;
            set { _isSigned = value; OnPropertyChanged(nameof(IsSigned)); }
        }
        [Indexed]
        public string FolderPath { get; set; } = string.Empty;

        // ---- Filing state --------------------------------------
        // Drives the "Filed to <location>" / "Filing…" / "Couldn't file" chip on the
        // email detail pane.
        [LiteDB.BsonIgnore, SQLite.Ignore]
        public ObservableCollection<FilingPlacement> FilingPlacements
            => _filingPlacements ??= new ObservableCollection<FilingPlacement>(GetPlacements());
        private ObservableCollection<FilingPlacement>? _filingPlacements;

        /// <summary>
        /// `IsFiled` is tested first, so a filed message shows the check glyph whatever its status;
        /// a null or "Filed" status on an unfiled message gives no glyph.
        /// </summary>
        [LiteDB.BsonIgnore, SQLite.Ignore]
        public string FilingGlyph => IsFiled ? "✓"
            : FilingStatus is "Pending" or "Processing" ? "⧗"
            : FilingStatus == "Retry" ? "↻"
            : FilingStatus == "Failed" ? "!"
            : string.Empty;

        [LiteDB.BsonIgnore, SQLite.Ignore]
        public string FilingChipVerb => IsFiled
            ? (FiledCount > 1 ? $"Filed to {FiledCount} locations, incl." : "Filed to")
            : FilingStatus == "Failed" ? "Couldn't file to"
            : FilingStatus == "Retry" ? "Retrying into"
            : "Filing to";

        // The record's name when one was supplied, otherwise a generic label.
        [LiteDB.BsonIgnore, SQLite.Ignore]
        public string FilingChipLabel => string.IsNullOrEmpty(FiledLabel) ? "the Vault" : FiledLabel;

        [LiteDB.BsonIgnore, SQLite.Ignore]
        public string FilingChipForeground => FilingStatus == "Failed" && !IsFiled ? "#C53030" : IsFiled ? "#22543D" : "#2B6CB0";

        [LiteDB.BsonIgnore, SQLite.Ignore]
        public string FilingChipBackground => FilingStatus == "Failed" && !IsFiled ? "#FFF5F5" : IsFiled ? "#F0FFF4" : "#EBF8FF";

        [LiteDB.BsonIgnore, SQLite.Ignore]
        public string FilingChipBorder => FilingStatus == "Failed" && !IsFiled ? "#FEB2B2" : IsFiled ? "#9AE6B4" : "#90CDF4";

        [LiteDB.BsonIgnore, SQLite.Ignore]
        public bool HasFilingChip => IsFiled || FilingStatus is "Pending" or "Processing" or "Retry" or "Failed";

        [LiteDB.BsonIgnore, SQLite.Ignore]
        public bool HasInFlightChip => !IsFiled && FilingStatus is "Pending" or "Processing" or "Retry" or "Failed";

        /// <summary>
        /// The chip properties are computed from `IsFiled`, `FiledLabel`, `FilingStatus` and the
        /// placements, so each of those setters raises this whole set.
        /// </summary>
        private void RaiseFilingChip()
        {
            foreach (var name in new[]
            {
                nameof(HasFilingChip), nameof(HasInFlightChip), nameof(FilingPlacements), nameof(FilingGlyph),
                nameof(FilingChipVerb), nameof(FilingChipLabel), nameof(FilingChipForeground),
                nameof(FilingChipBackground), nameof(FilingChipBorder),
            })
                OnPropertyChanged(name);
        }

        private bool _isFiled;
        public bool IsFiled
        {
            get => _isFiled;
            set
            {
                if (_isFiled != value)
                {
                    _isFiled = value;
                    OnPropertyChanged(nameof(IsFiled));
                    RaiseFilingChip();
                }
            }
        }

        public string? FiledRecordId { get; set; }

        private string? _filedLabel;
        public string? FiledLabel
        {
            get => _filedLabel;
            set { _filedLabel = value; OnPropertyChanged(nameof(FiledLabel)); RaiseFilingChip(); }
        }

        public DateTime? FiledAtUtc { get; set; }

        // One of null, "Pending", "Processing", "Filed", "Retry", "Failed".
        private string? _filingStatus;
        public string? FilingStatus
        {
            get => _filingStatus;
            set { _filingStatus = value; OnPropertyChanged(nameof(FilingStatus)); RaiseFilingChip(); }
        }

        public string? FilingError { get; set; }

        public bool NudgeDismissed { get; set; }

        // The whole set, as persisted. The columns above carry only placement [0].
        public string? FiledPlacementsJson { get; set; }

        public string? FiledByName { get; set; }

        private int _filedCount;
        public int FiledCount
        {
            get => _filedCount;
            set { if (_filedCount != value) { _filedCount = value; OnPropertyChanged(nameof(FiledCount)); } }
        }

        /// <summary>
        /// Unparseable JSON yields an empty list rather than an exception, so a damaged column
        /// reads as no placements.
        /// </summary>
        public List<FilingPlacement> GetPlacements()
        {
            if (string.IsNullOrWhiteSpace(FiledPlacementsJson)) return new List<FilingPlacement>();
            try { return JsonSerializer.Deserialize<List<FilingPlacement>>(FiledPlacementsJson) ?? new(); }
            catch (JsonException) { return new List<FilingPlacement>(); }
        }

        public void SetPlacements(IEnumerable<FilingPlacement> placements)
        {
            // A location can be reported twice; keep one placement per workspace and folder.
            var list = placements
                .GroupBy(p => (p.WorkspaceId, FolderId: p.FolderId ?? Guid.Empty))
                .Select(g => g.First())
                .OrderByDescending(p => p.FiledAtUtc ?? DateTime.MinValue)
                .ToList();

            // An empty set stores null rather than "[]", which `GetPlacements` also reads back as
            // empty.
            FiledPlacementsJson = list.Count == 0 ? null : JsonSerializer.Serialize(list);
            if (_filingPlacements == null)
                _filingPlacements = new ObservableCollection<FilingPlacement>(list);
            else
            {
                _filingPlacements.Clear();
                foreach (var p in list) _filingPlacements.Add(p);
            }

            FiledCount = list.Count;
            IsFiled = list.Count > 0;

            // Placement [0], the newest after sorting, feeds the scalar columns; with none they
            // all become null.
            var first = list.FirstOrDefault();
            FiledRecordId = first?.RecordId;
            FiledLabel = first?.Path;
            FiledAtUtc = first?.FiledAtUtc;
            FiledByName = first?.FiledByName;

            // A non-empty set leaves `FilingStatus` as it was; only clearing every placement also
            // resets status and error.
            if (list.Count == 0)
            {
                FilingStatus = null;
                FilingError = null;
            }
        }

        public void CopyFilingStateFrom(EmailMessage other)
        {
            IsFiled = other.IsFiled;
            FiledRecordId = other.FiledRecordId;
            FiledLabel = other.FiledLabel;
            FiledAtUtc = other.FiledAtUtc;
            FilingStatus = other.FilingStatus;
            FilingError = other.FilingError;
            FiledPlacementsJson = other.FiledPlacementsJson;
            FiledByName = other.FiledByName;
            FiledCount = other.FiledCount;
            NudgeDismissed = other.NudgeDismissed;
            // Already-materialised collection: replace contents, never the reference.
            if (_filingPlacements != null)
            {
                _filingPlacements.Clear();
                foreach (var p in GetPlacements()) _filingPlacements.Add(p);
            }
        }

        // Carries state the stored row has already earned onto the incoming
        // instance that is about to be persisted.
        public void KeepLocalStateFrom(EmailMessage existing)
        {
            // Color follows only when the category is taken, keeping the pair consistent.
            if (string.IsNullOrEmpty(Category) && !string.IsNullOrEmpty(existing.Category))
            {
                Category = existing.Category;
                CategoryColor = existing.CategoryColor;
            }
            // Flags are OR-ed so a flag set on the stored row stays set, and one raised by the
            // incoming data is kept too.
            IsHighPriority    |= existing.IsHighPriority;
            IsLikelyMeeting   |= existing.IsLikelyMeeting;
            // `DeadlineAnalyzedAt` marks a completed analysis; the stored result is adopted as a
            // block only when the incoming instance has not been analyzed.
            if (!DeadlineAnalyzedAt.HasValue && existing.DeadlineAnalyzedAt.HasValue)
            {
                HasDeadline          = existing.HasDeadline;
                DeadlineDueUtc       = existing.DeadlineDueUtc;
                DeadlineAction       = existing.DeadlineAction;
                DeadlineKind         = existing.DeadlineKind;
                DeadlineAnalyzedAt   = existing.DeadlineAnalyzedAt;
                DeadlineFromFullBody = existing.DeadlineFromFullBody;
            }
            DeadlineDismissed |= existing.DeadlineDismissed;
            // The stored embedding is kept only when the incoming instance has neither the vector
            // nor its JSON.
            if (Embedding == null && string.IsNullOrEmpty(EmbeddingJson))
            {
                Embedding     = existing.Embedding;
                EmbeddingJson = existing.EmbeddingJson;
            }
            // Filing state: carry the whole machine across, never a partial.
            if (!IsFiled && FilingStatus == null && (existing.IsFiled || existing.FilingStatus != null))
            {
                IsFiled             = existing.IsFiled;
                FiledRecordId       = existing.FiledRecordId;
                FiledLabel          = existing.FiledLabel;
                FiledAtUtc          = existing.FiledAtUtc;
                FilingStatus        = existing.FilingStatus;
                FilingError         = existing.FilingError;
                FiledPlacementsJson = existing.FiledPlacementsJson;
                FiledByName         = existing.FiledByName;
                FiledCount          = existing.FiledCount;
            }
            NudgeDismissed |= existing.NudgeDismissed;
            // A fresh list-fetch upsert does not carry the full routing or the
            // RFC 5322 lineage; keep what the stored row already has.
            if (string.IsNullOrWhiteSpace(To)  && !string.IsNullOrWhiteSpace(existing.To))  To  = existing.To;
            if (string.IsNullOrWhiteSpace(Cc)  && !string.IsNullOrWhiteSpace(existing.Cc))  Cc  = existing.Cc;
            if (string.IsNullOrWhiteSpace(Bcc) && !string.IsNullOrWhiteSpace(existing.Bcc)) Bcc = existing.Bcc;
            // Null-only fallbacks: an incoming empty string is kept as is, unlike the whitespace
            // checks used for the address fields above.
            MessageId ??= existing.MessageId;
            InReplyTo ??= existing.InReplyTo;
            References ??= existing.References;
        }
    }
}
