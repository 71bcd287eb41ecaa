using System.Collections.ObjectModel;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Drives the search suggestions dropdown below the search box.
///
/// Every keystroke calls <see cref="Update"/>. Each new keystroke cancels whatever search
/// is still running. A search only runs once typing has paused for
/// <see cref="TypingPause"/>, so it is not started for every key while somebody is typing a sentence.
/// </summary>
public sealed class SearchSuggestionsViewModel : ViewModelBase
{
    private static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(300);

    private readonly SearchService _search;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;

    private CancellationTokenSource? _pending;
    private bool _isOpen;

    public ObservableCollection<SearchResultItem> Results { get; } = new();

    public SearchSuggestionsViewModel(SearchService search, IDispatcherService dispatcher, ILoggerService logger)
    {
        _search = search;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public bool IsOpen
    {
        get => _isOpen;
        private set { if (_isOpen != value) { _isOpen = value; OnPropertyChanged(nameof(IsOpen)); } }
    }

    /// <summary>Called on every keystroke. Clears the dropdown or schedules a fresh search.</summary>
    public void Update(string? text, string? accountId)
    {
        // Cancel before Dispose so the delay of the superseded search ends with
        // OperationCanceledException instead of running its search.
        _pending?.Cancel();
        _pending?.Dispose();
        _pending = null;

        // Whitespace-only text and a missing account both close the dropdown without searching.
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrEmpty(accountId))
        {
            Close();
            return;
        }

        var cts = new CancellationTokenSource();
        _pending = cts;

        // Text is trimmed so surrounding spaces do not change what is searched.
        SearchAfterPauseAsync(text.Trim(), accountId, cts.Token).SafeFireAndForget(_logger, nameof(Update));
    }

    public void Close()
    {
        _pending?.Cancel();
        // Clearing goes through the dispatcher because Results is bound to the UI.
        _dispatcher.Invoke(() =>
        {
            Results.Clear();
            IsOpen = false;
        });
    }

    private async Task SearchAfterPauseAsync(string text, string accountId, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TypingPause, ct);
            var results = await _search.SearchAsync(text, accountId);
            // SearchAsync takes no token, so a search already running when the next keystroke
            // arrives still finishes; its results are dropped here instead of replacing newer
            // ones.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            await _dispatcher.InvokeAsync(() =>
            {
                // Checked again on the dispatcher because a keystroke can cancel between the check
                // above and this callback running.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                Results.Clear();

                foreach (var item in results)
                {
                    Results.Add(item);
                }

                // The dropdown opens only when there are matches; zero results leave it closed.
                IsOpen = Results.Count > 0;
            });
        }
        catch (OperationCanceledException)
        {
            // Superseded by the next keystroke — expected and silent.
        }
    }
}
