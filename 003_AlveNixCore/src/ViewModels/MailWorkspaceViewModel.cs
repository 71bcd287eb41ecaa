using System;
using AlveNix.Core.Briefing;
using AlveNix.Core.Helper;
using AlveNix.Core.Records;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Composes the pane view-models into the classic layout (Folders / Messages / Preview)
/// and wires their cross-pane relationships: refresh goes list -> folders, preview -> filing,
/// refresh the Drafts list when a draft is saved.
/// </summary>
public class MailWorkspaceViewModel : ViewModelBase
{
    public FolderListViewModel FolderListVM { get; }
    public EmailListViewModel EmailListVM { get; }
    public ReadingPaneViewModel ReadingPaneVM { get; }
    public FilingPanelViewModel FilingPanelVM { get; }
    public BriefingViewModel BriefingVM { get; }
    public JobWorkCardViewModel JobWorkVM { get; }

    /// <summary>Layout state of the folder column in the main three-pane UI.</summary>
    public FolderPaneLayout FolderPane { get; } = new();

    private string _systemMessage = string.Empty;
    /// <summary>A short prompt the workspace shows, such as the account switcher's heading.</summary>
    public string SystemMessage
    {
        get => _systemMessage;
        set
        {
            if (_systemMessage != value)
            {
                _systemMessage = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isReadingPaneMaximized;
    public bool IsReadingPaneMaximized
    {
        get => _isReadingPaneMaximized;
        set
        {
            if (_isReadingPaneMaximized != value)
            {
                _isReadingPaneMaximized = value;
                OnPropertyChanged();
                ReadingPaneVM.IsMaximized = value;
            }
        }
    }

    public MailWorkspaceViewModel(
        FolderListViewModel folderListVM,
        EmailListViewModel emailListVM,
        ReadingPaneViewModel readingPaneVM,
        FilingPanelViewModel? filingPanelVM = null,
        BriefingViewModel? briefingVM = null,
        JobWorkCardViewModel? jobWorkVM = null)
    {
        FolderListVM = folderListVM;
        EmailListVM = emailListVM;
        ReadingPaneVM = readingPaneVM;
        // These panes are optional; the null-forgiving assignment lets the properties hold null,
        // so callers must check before use.
        FilingPanelVM = filingPanelVM!;
        BriefingVM = briefingVM!;
        JobWorkVM = jobWorkVM!;

        // Without a filing panel, file requests from both panes have no subscriber.
        if (FilingPanelVM is not null)
        {
            ReadingPaneVM.RequestFile += email => FilingPanelVM.RequestFile(email);
            EmailListVM.RequestFile += email => FilingPanelVM.RequestFile(email);
        }

        // Refresh to the server and sync that store's folder changes into the sidebar.
        EmailListVM.RefreshRequested += accountIds =>
        {
            // Each account's folder refresh runs independently and is not awaited, so a slow or
            // failing account does not hold up the others.
            foreach (var id in accountIds)
                FolderListVM.RefreshFoldersFromServerAsync(id).SafeFireAndForget();
        };

        ReadingPaneVM.RequestToggleMaximize += () => IsReadingPaneMaximized = !IsReadingPaneMaximized;
        ReadingPaneVM.RequestClosePane += () => IsReadingPaneMaximized = false;

        // When a draft is saved on the server, refresh the list if it is showing that account's Drafts.
        ComposeViewModel.DraftSavedToServer += accountId =>
        {
            // The Drafts folder is recognised by name containing "Draft" in any case, and the
            // refresh runs only when the command allows it, so one already in progress is not
            // doubled.
            if (accountId == EmailListVM.CurrentAccountId
                && EmailListVM.CurrentFolderName.Contains("Draft", StringComparison.OrdinalIgnoreCase)
                && EmailListVM.RefreshCommand.CanExecute(null))
            {
                EmailListVM.RefreshCommand.Execute(null);
            }
        };

        EmailListVM.PropertyChanged += (_, e) =>
        {
            // Clearing the selection leaves nothing to show, so a maximised reading pane is
            // restored to normal.
            if (e.PropertyName == nameof(EmailListVM.SelectedEmail) &&
                EmailListVM.SelectedEmail is null && IsReadingPaneMaximized)
            {
                IsReadingPaneMaximized = false;
            }

            if (e.PropertyName == nameof(EmailListVM.CurrentFolderName) &&
                !string.IsNullOrEmpty(EmailListVM.CurrentFolderName))
            {
                // Keeps the sidebar selection in step when the list changes folder from somewhere
                // other than the sidebar.
                FolderListVM.HighlightFolder(EmailListVM.CurrentAccountId, EmailListVM.CurrentFolderName);
            }
        };
    }
}
