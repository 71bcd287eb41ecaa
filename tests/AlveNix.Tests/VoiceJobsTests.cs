using System.Diagnostics;
using System.Reflection;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using AlveNix.Core.Voice;
using AlveNix.Stubs;
using CommunityToolkit.Mvvm.Input;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// A command spoken into the microphone (a WAV made by espeak-ng, played by the
/// microphone stand-in) goes through the session, the gateway's speech-to-text on the stand-in
/// server and the command grammar to its action; a dictated sentence reaches the composer's body.
/// Without the ONNX models the program listens with the energy detector and has no wake word, and
/// so do these tests. Then the grammar's rules.
/// </summary>
public class VoiceJobsTests
{
    [Theory]
    [InlineData("open inbox", "show mail", "InboxOpened")]
    [InlineData("open calendar", "navigate Calendar", "CalendarOpened")]
    public async Task SpokenCommand_OncePaid_ReachesItsAction(string spoken, string action, string status)
    {
        using var voice = await VoiceRig.StartAsync(paid: true, spoken);
        Assert.True(voice.Assistant.IsAvailable);

        await ((AsyncRelayCommand)voice.Assistant.MicCommand).ExecuteAsync(null);

        Assert.Equal(spoken, voice.Assistant.TranscriptText);
        Assert.Equal(VoiceStrings.Get(status), voice.Assistant.StatusText);
        Assert.Equal(new[] { action }, voice.Nav.Calls);
        if (action == "show mail")
            Assert.Equal(("INBOX", voice.Account.Id), (voice.EmailList.CurrentFolderName, voice.EmailList.CurrentAccountId));
        // Without the ONNX models: the energy detector listened, and there is no wake word.
        Assert.Equal("energy", voice.Vad.Name);
        Assert.False(await voice.Wake.StartAsync());
        Assert.True(voice.Wake.IsUnavailable);
    }

    [Fact]
    public async Task DictatedSentence_OncePaid_ReachesTheComposerBody()
    {
        using var voice = await VoiceRig.StartAsync(paid: true, "thank you for your email");
        var composer = voice.Composer();
        Assert.True(composer.CanDictate);

        await composer.StartDictationAsync();
        await Until(() => composer.Body.Length > 0);
        await composer.Dictation!.StopAsync();

        Assert.Equal("thank you for your email", composer.Body);
        Assert.False(composer.Dictation.IsRunning);
    }

    [Fact]
    public async Task Unpaid_VoiceStopsAtTheAccessCheck_WithItsMessage()
    {
        const string message = "Voice commands are available only to users registered in the Telnotor Portal.";
        using var voice = await VoiceRig.StartAsync(paid: false, "open inbox");
        Assert.False(voice.Identity.IsAiEnabled);
        Assert.False(voice.Assistant.IsAvailable);

        await ((AsyncRelayCommand)voice.Assistant.MicCommand).ExecuteAsync(null);
        Assert.Equal(message, voice.Assistant.StatusText);
        Assert.Empty(voice.Nav.Calls);

        // The composer's dictation button is not behind the plan: the loop ends there and says why.
        var composer = voice.Composer();
        var stopped = new TaskCompletionSource();
        await composer.StartDictationAsync();
        composer.Dictation!.Stopped += () => stopped.TrySetResult();
        if (composer.Dictation.IsRunning) await stopped.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(message, Assert.Single(voice.Tts.Lines));
        Assert.Equal(string.Empty, composer.Body);
    }

    // ---- the command grammar ----------------------------------------------------------------

    [Theory]
    [InlineData("Hey Astra, please open the inbox, thanks", VoiceIntentKind.OpenInbox, null)]
    [InlineData("show unread emails", VoiceIntentKind.ShowUnread, null)]
    [InlineData("read the latest email", VoiceIntentKind.ReadLatest, null)]
    [InlineData("open the third email", VoiceIntentKind.OpenEmail, "third")]
    [InlineData("open email number 12", VoiceIntentKind.OpenEmail, "12")]
    [InlineData("open Ravi's email", VoiceIntentKind.OpenEmail, "ravi")]
    [InlineData("find emails from Asha", VoiceIntentKind.SearchFromSender, "asha")]
    [InlineData("compose an email to Meera", VoiceIntentKind.ComposeTo, "meera")]
    [InlineData("write an email to Vikram and dictate", VoiceIntentKind.ComposeAndDictate, "vikram")]
    [InlineData("reply to this email", VoiceIntentKind.Reply, null)]
    [InlineData("open sent", VoiceIntentKind.OpenFolder, "sent")]
    [InlineData("trash", VoiceIntentKind.OpenFolder, "trash")]
    [InlineData("read it", VoiceIntentKind.ReadThis, null)]
    [InlineData("write back", VoiceIntentKind.Reply, null)]
    [InlineData("summary batao", VoiceIntentKind.Summarize, null)]
    [InlineData("search for invoice", VoiceIntentKind.SearchKeyword, "invoice")]
    [InlineData("what's new today", VoiceIntentKind.Briefing, null)]
    [InlineData("never mind", VoiceIntentKind.Cancel, null)]
    [InlineData("इनबॉक्स खोलो", VoiceIntentKind.OpenInbox, null)]
    [InlineData("तीसरा मेल खोलो", VoiceIntentKind.OpenEmail, "तीसरा")]
    [InlineData("Astra, thanks", VoiceIntentKind.None, null)]
    public void Grammar_MapsPhrasesToIntents(string transcript, VoiceIntentKind kind, string? entity)
        => Assert.Equal(new VoiceIntent(kind, entity), VoiceCommandGrammar.Parse(transcript));

    [Theory]
    [InlineData("first", 1)]
    [InlineData("third", 3)]
    [InlineData("5th", 5)]
    [InlineData("21st", 21)]
    [InlineData("twenty", 20)]
    [InlineData("तीसरा", 3)]
    [InlineData("पाचवा", 5)]
    [InlineData("५", 5)]
    public void Ordinal_ReadsSpokenPositions(string spoken, int position)
    {
        Assert.True(VoiceOrdinal.TryParse(spoken, out var n));
        Assert.Equal(position, n);
    }

    [Fact]
    public void Ordinal_NamesAndZeroAreNotPositions()
    {
        Assert.False(VoiceOrdinal.TryParse("0", out _));
        Assert.False(VoiceOrdinal.TryParse("ravi", out _));
        Assert.False(VoiceOrdinal.TryParse("third email", out _));
        // "das" (ten in Hindi) is a surname too: it stays a sender.
        var intent = VoiceCommandGrammar.Parse("open Das's email");
        Assert.Equal(new VoiceIntent(VoiceIntentKind.OpenEmail, "das"), intent);
        Assert.False(VoiceOrdinal.TryParse(intent.Entity, out _));
    }

    private static async Task Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
    }
}

/// <summary>
/// The voice pieces built as DesktopServices and App build them, for a signed-in user whose access
/// level came from the stand-in, with the microphone stand-in playing one spoken phrase.
/// </summary>
internal sealed class VoiceRig : IDisposable
{
    private static readonly IDialogService NoDialogs = NotExpected.Create<IDialogService>();
    private static readonly IFileService NoFiles = NotExpected.Create<IFileService>();

    public IdentitySession Identity { get; }
    public EmailAccount Account { get; } = new() { EmailAddress = "tester@alvenix.test" };
    public LazyVoiceActivityDetector Vad { get; } = LazyVoiceActivityDetector.SileroOrEnergy();
    public VoiceSessionManager Session { get; }
    public WakeWordMonitor Wake { get; }
    public EmailListViewModel EmailList { get; }
    public VoiceAssistantViewModel Assistant { get; }
    public RecordingNavigation Nav { get; } = new();
    public SpokenLines Tts { get; } = new();

    private readonly LiteDbDataStore _store;
    private readonly AccountManagerService _accounts;
    private readonly SettingsViewModel _settings;
    private readonly AiAssistantService _ai;
    private readonly MlEngineApiService _ml;
    private readonly DirectoryApiService _directory;
    private readonly RecordsSession _records;

    private VoiceRig(IdentitySession identity, RecordsSession records, string wavPath)
    {
        Identity = identity;
        _records = records;
        _store = new LiteDbDataStore(StandIn.Log, null, Path.Combine(TestSetup.Home, $"voice-{Guid.NewGuid():N}.db"));
        _accounts = new AccountManagerService(new ImapClientFactory(), StandIn.Log, _store);
        _settings = new SettingsViewModel(_accounts, new ImapClientFactory(), NoDialogs, StandIn.Ui, StandIn.Log, identity, new PortalApiService(StandIn.Log, StandIn.Tokens));
        // The AI gateway's address, as the settings form keeps it.
        _settings.CurrentSettings.RnAiGatewayUrl = StandIn.BaseUrl;
        _ai = new AiAssistantService(_accounts, identity, StandIn.Log, StandIn.Tokens);
        _ml = new MlEngineApiService(_accounts, identity, StandIn.Log, StandIn.Tokens);
        _directory = new DirectoryApiService(_accounts, StandIn.Log, StandIn.Tokens);

        var capture = new WavVoiceCapture(wavPath);
        Session = new VoiceSessionManager(capture, Vad, new GatewaySpeechToTextProvider(_settings, identity, StandIn.Tokens), new LlmIntentFallback(_ai, StandIn.Log));
        Wake = new WakeWordMonitor(capture);
        var reading = new ReadingPaneViewModel(_ai, _store, StandIn.Ui, NoDialogs, _ml, _accounts);
        EmailList = new EmailListViewModel(_store, _accounts, StandIn.Ui, NoDialogs, StandIn.Log, new BackgroundJobManager(StandIn.Log), reading);
        Nav.CurrentAccountId = Account.Id;
        Assistant = new VoiceAssistantViewModel(Session, EmailList, reading, records, _store, _directory, Nav, Tts, StandIn.Ui, Wake, identity: identity);
        // As App registers it once the main window's data is loaded.
        ComposeViewModel.DictationFactory = composer => DictationController.Create(Session, composer, Tts, StandIn.Ui, StandIn.Log);
    }

    /// <summary>Back to the seed (paid only through the test's own call), then the spoken phrase as a WAV.</summary>
    public static async Task<VoiceRig> StartAsync(bool paid, string spoken)
    {
        await StandIn.ResetAsync();
        if (paid) await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
        var (identity, _, records) = await StandIn.RecordsAsync(reset: false);
        var rig = new VoiceRig(identity, records, Speak(spoken));
        await rig._store.InitializeAsync();
        return rig;
    }

    /// <summary>A new composer on the user's account.</summary>
    public ComposeViewModel Composer() => new(_store, new ImapEmailService(new ImapClientFactory()), _ai,
        new SignatureService(Path.Combine(TestSetup.Home, "signatures")), NoDialogs, new SmtpService(), Account,
        new BackgroundJobManager(StandIn.Log), NoFiles, StandIn.Ui, _settings, _ml, _directory,
        new UndoSendService(_store, StandIn.Log), _records, null, Identity);

    /// <summary>The dictation factory is the app's one static hook: other tests find it unset.</summary>
    public void Dispose()
    {
        ComposeViewModel.DictationFactory = null;
        _store.Dispose();
    }

    private static string Speak(string text)
    {
        var path = Path.Combine(TestSetup.Home, $"spoken-{Guid.NewGuid():N}.wav");
        using var espeak = Process.Start(new ProcessStartInfo("espeak-ng") { ArgumentList = { "-v", "en-us", "-w", path, text } })!;
        espeak.WaitForExit();
        Assert.Equal(0, espeak.ExitCode);
        return path;
    }
}

/// <summary>What the voice assistant asked the shell to do, in order.</summary>
internal sealed class RecordingNavigation : IVoiceNavigationService
{
    public List<string> Calls { get; } = new();
    public string? CurrentAccountId { get; set; }
    public ComposeViewModel? ActiveComposer => null;

    public Task NavigateAsync(string target) => Record("navigate " + target);
    public Task ShowMailViewAsync() => Record("show mail");
    public Task OpenEmailAsync(EmailSummary summary) => Record("open " + summary.Id);
    public Task OpenComposerAsync(string toAddress) => Record("compose " + toAddress);
    public Task OpenReplyAsync() => Record("reply");
    public Task<Contact?> PickContactAsync(IReadOnlyList<Contact> candidates) => Task.FromResult<Contact?>(null);

    private Task Record(string call)
    {
        lock (Calls) Calls.Add(call);
        return Task.CompletedTask;
    }
}

/// <summary>The system voice: keeps what it was asked to say.</summary>
internal sealed class SpokenLines : ITextToSpeechService
{
    public List<string> Lines { get; } = new();
    public Task SpeakAsync(string text, CancellationToken ct = default)
    {
        lock (Lines) Lines.Add(text);
        return Task.CompletedTask;
    }
    public void Stop() { }
}

/// <summary>A service these tests never expect to be called: any call fails the test.</summary>
internal class NotExpected : DispatchProxy
{
    public static T Create<T>() where T : class => Create<T, NotExpected>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
        => throw new InvalidOperationException($"{method?.Name} was not expected here.");
}
