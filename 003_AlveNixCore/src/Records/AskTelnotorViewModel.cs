/*
 * Takes a question typed in the sidebar, sends it through the records API client, and exposes the
 * answer, error text and cited records for binding. AskCommand can run only while no request is in
 * flight and the trimmed question is non-empty. The Question and IsAsking setters re-raise its
 * CanExecute state. Every state change before and after the awaited call goes through the
 * dispatcher. Citations open as portal links built from the identity's tenant id and the record
 * id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using static AlveNix.Core.AppData.ApiEndpoints;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Core.Records;

/// <summary>
/// Backs the <b>Ask Telnotor</b> sidebar — answers pulled from the user's records.
/// Each cited record is a deep link into the web portal (<b>Open source</b>).
/// </summary>
public class AskTelnotorViewModel : INotifyPropertyChanged
{
    private readonly RecordsApiClient _api;
    private readonly RecordsSession _session;
    private readonly IdentitySession _identity;
    private readonly ILinkService _links;
    private readonly IDispatcherService _dispatcher;

    public AskTelnotorViewModel(RecordsApiClient api, RecordsSession session,
        IdentitySession identity, ILinkService links, IDispatcherService dispatcher)
    {
        _api = api;
        _session = session;
        _identity = identity;
        _links = links;
        _dispatcher = dispatcher;

        // CanExecute reads IsAsking and Question, so both of their setters call
        // NotifyCanExecuteChanged. Without those calls the bound button would keep a stale enabled
        // state. A question of only spaces trims to length 0, which leaves the command disabled.
        AskCommand = new AsyncRelayCommand(AskAsync, () => !IsAsking && Question.Trim().Length > 0);
        OpenCitationCommand = new AsyncRelayCommand<AskCitationDto>(OpenCitationAsync);
    }

    public ObservableCollection<AskCitationDto> Citations { get; } = new();

    /// <summary>
    /// Mirrors the Records section's feature gate.
    /// </summary>
    public bool CanAsk => _session.IsEnabled && _session.IsAiEnabled;

    private string _question = string.Empty;
    public string Question
    {
        get => _question;
        set { _question = value; OnPropertyChanged(nameof(Question)); ((AsyncRelayCommand)AskCommand).NotifyCanExecuteChanged(); }
    }

    private bool _isAsking;
    public bool IsAsking
    {
        get => _isAsking;
        private set { _isAsking = value; OnPropertyChanged(nameof(IsAsking)); ((AsyncRelayCommand)AskCommand).NotifyCanExecuteChanged(); }
    }

    private string _answer = string.Empty;
    public string Answer
    {
        get => _answer;
        private set { _answer = value; OnPropertyChanged(nameof(Answer)); OnPropertyChanged(nameof(HasAnswer)); }
    }
    /// <summary>
    /// HasAnswer is derived from Answer, so the Answer setter also raises HasAnswer.
    /// </summary>
    public bool HasAnswer => Answer.Length > 0;

    private string _errorText = string.Empty;
    public string ErrorText
    {
        get => _errorText;
        private set { _errorText = value; OnPropertyChanged(nameof(ErrorText)); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => ErrorText.Length > 0;

    /// <summary>
    /// Citations is changed in place, so AskAsync raises HasCitations by hand after clearing it and
    /// after filling it.
    /// </summary>
    public bool HasCitations => Citations.Count > 0;

    public ICommand AskCommand { get; }
    public ICommand OpenCitationCommand { get; }

    private async Task AskAsync()
    {
        var question = Question.Trim();
        // The trimmed text is what gets sent, and an empty one returns without touching any state.
        if (question.Length == 0) return;
        // The feature gate: without Records AI (tenant switch and the user's own AI entitlement)
        // the question is not sent.
        if (!CanAsk) { _dispatcher.Invoke(() => ErrorText = "Records AI isn't in your plan yet — ask your administrator."); return; }

        // The previous answer, error and citations are cleared before the request, so stale
        // results never show beside a new question.
        _dispatcher.Invoke(() =>
        {
            IsAsking = true;
            ErrorText = string.Empty;
            Answer = string.Empty;
            Citations.Clear();
            OnPropertyChanged(nameof(HasCitations));
        });

        // A null result means the request failed. If the error is also null, the generic failure
        // message is shown instead.
        var (result, error) = await _api.AskAsync(question);
        _dispatcher.Invoke(() =>
        {
            // IsAsking is reset on both the failure and success paths, which re-enables the
            // command.
            IsAsking = false;
            if (result == null)
            {
                ErrorText = error ?? "Ask failed — try again.";
                return;
            }
            Answer = result.Answer;
            foreach (var c in result.Citations)
                Citations.Add(c);
            OnPropertyChanged(nameof(HasCitations));
        });
    }

    /// <summary>
    /// Cited records live in the vault on the web — deep-link straight to the record.
    /// </summary>
    private async Task OpenCitationAsync(AskCitationDto? citation)
    {
        // Without a citation or a tenant id no link can be built, so nothing opens.
        if (citation == null || _identity.TenantId is not { } tenantId) return;
        // Trailing slashes are trimmed so the path joins with exactly one slash. An empty base URL
        // leaves nothing to open.
        var baseUrl = PortalApiUrl.TrimEnd('/');
        if (baseUrl.Length == 0) return;
        await _links.OpenAsync($"{baseUrl}/vault/{tenantId}/records/{citation.RecordId}");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
