using System.Runtime.InteropServices;
using System.Text;

namespace AlveNix.Desktop.Services;

/// <summary>The small native layer a .NET app can't provide for itself on macOS.</summary>
/// <remarks>
/// Covers notifications and their clicks, the Dock icon, device authentication, speech,
/// the microphone, audio playback and recording, and the emoji palette; the idle time comes
/// straight from CoreGraphics. Everything is guarded and degrades to a no-op when the library
/// is absent, so a build that fails to compile the native part still runs.
/// </remarks>
internal static partial class MacNative
{
	/// <summary>
	/// Bare library name; DllImport resolves it to the dylib next to the app, the same file Probe
	/// loads by full path.
	/// </summary>
	private const string Lib = "libMacNative";

	/// <summary>Seconds since the last input event of any kind, system-wide.</summary>
	public static TimeSpan SystemIdleTime()
	{
		// Returns zero off macOS, so callers read "just active" rather than "idle".
		if (!OperatingSystem.IsMacOS())
			return TimeSpan.Zero;
		// Any exception from the CoreGraphics call also reads as zero idle time.
		try
		{
			// kCGAnyInputEventType = ~0, kCGEventSourceStateHIDSystemState == 1.
			return TimeSpan.FromSeconds(CGEventSourceSecondsSinceLastEventType(1, 0xFFFFFFFF));
		}
		catch
		{
			return TimeSpan.Zero;
		}
	}

	// --------------------------------------------------------- loading and invoking
	/// <summary>Set while the library is loadable; the class is safe to call otherwise.</summary>
	public static bool IsAvailable { get; } = Probe();

	[DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
	private static extern double CGEventSourceSecondsSinceLastEventType(int stateId, uint eventType);

	/// <summary>
	/// Runs once in the static initializer of IsAvailable; the result never changes for the life of
	/// the process.
	/// </summary>
	private static bool Probe()
	{
		if (!OperatingSystem.IsMacOS())
			return false;
		try
		{
			// Loading the library by full path from the app folder makes the bare-name imports
			// bind to it later; a missing file gives false rather than an exception.
			return NativeLibrary.TryLoad(System.IO.Path.Combine(AppContext.BaseDirectory, Lib + ".dylib"), out _);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Every wrapper goes through here: a missing library is a silent no-op and a native failure is
	/// logged and swallowed, so callers never see an exception.
	/// </summary>
	private static void Call(Action action, string what)
	{
		if (!IsAvailable)
			return;
		try
		{
			action();
		}
		catch (Exception ex)
		{
			Program.Log($"[Native] {what} failed: {ex.Message}");
		}
	}

	/// <summary>A NUL-terminated UTF-8 copy of <paramref name="s"/> for the native side.</summary>
	private static byte[] Utf8(string? s) => Encoding.UTF8.GetBytes((s ?? string.Empty) + "\0");

	// --------------------------------------------------------- notifications
	[DllImport(Lib)] static extern void mx_notify_request();

	[DllImport(Lib)]
	private static extern unsafe void mx_notify_post(byte* title, byte* body);

	/// <summary>Asks for permission; harmless every time after the first.</summary>
	public static void RequestNotifications() => Call(mx_notify_request, "notification permission");

	/// <summary>
	/// The byte arrays stay pinned only for the call, so the native side must copy the strings
	/// before it returns.
	/// </summary>
	public static void Notify(string title, string body) =>
		Call(() => { unsafe { fixed (byte* t = Utf8(title), b = Utf8(body)) mx_notify_post(t, b); } }, "notification");

	[DllImport(Lib)]
	private static extern unsafe void mx_notify_post_payload(byte* title, byte* body, byte* payload);

	/// <summary>Shows a notification that can be clicked; the click reaches the handler set with
	/// OnNotificationClicked with <paramref name="payload"/>.</summary>
	public static void Notify(string title, string body, string payload) =>
		Call(() => { unsafe { fixed (byte* t = Utf8(title), b = Utf8(body), p = Utf8(payload))
			mx_notify_post_payload(t, b, p); } }, "notification");

	/// <summary>
	/// Only one click handler is kept; a later OnNotificationClicked replaces the earlier one.
	/// </summary>
	private static Action<string>? _onNotificationClick;

	[DllImport(Lib)]
	private static extern unsafe void mx_notify_set_click_handler(delegate* unmanaged<byte*, void> handler);

	[DllImport(Lib)]
	private static extern unsafe void mx_notify_set_wake_handler(delegate* unmanaged<void> handler);

	/// <summary>Called when a notification posted by this process is clicked; argument is its payload.</summary>
	public static unsafe void OnNotificationClicked(Action<string> handler)
	{
		// The handler is stored before the native hook is set, so a click that arrives right away
		// finds it.
		_onNotificationClick = handler;
		Call(() => mx_notify_set_click_handler(&NotificationClicked), "notification click handler");
	}

	private static Action? _onWake;

	/// <summary>Called on the UI thread when the Mac wakes from sleep.</summary>
	public static unsafe void OnWake(Action handler)
	{
		// Wake handlers are combined, and the native hook is set only for the first one so it is
		// registered once.
		bool first = _onWake == null;
		_onWake += handler;
		if (first)
			Call(() => mx_notify_set_wake_handler(&Woke), "wake handler");
	}

	/// <summary>
	/// Native code calls this directly; it must not throw or take managed arguments, which is why
	/// the work is posted.
	/// </summary>
	[UnmanagedCallersOnly]
	private static unsafe void NotificationClicked(byte* payload)
	{
		// A null payload becomes an empty string, so the handler always gets a non-null argument.
		var text = Marshal.PtrToStringUTF8((IntPtr)payload) ?? string.Empty;
		// Marshal the work onto the UI thread; ObjC calls this on its own queue.
		Avalonia.Threading.Dispatcher.UIThread.Post(() => _onNotificationClick?.Invoke(text));
	}

	[UnmanagedCallersOnly]
	private static void Woke() =>
		Avalonia.Threading.Dispatcher.UIThread.Post(() => _onWake?.Invoke());

	[DllImport(Lib)] static extern void mx_dock_bounce(int critical);

	/// <summary>
	/// Read through SafeInt so a native failure reports -1, the same as an absent library.
	/// </summary>
	[DllImport(Lib)] static extern int mx_notify_state();

	/// <summary>
	/// The state of the notification permission. -1 means the native layer is unavailable,
	/// otherwise the authorization status reported by the system.
	/// </summary>
	public static int NotificationState =>
		IsAvailable ? SafeInt(() => mx_notify_state()) : -1;

	/// <summary>
	/// Turns any exception into -1, the "unavailable" value NotificationState documents.
	/// </summary>
	private static int SafeInt(Func<int> f)
	{
		try
		{
			return f();
		}
		catch
		{
			return -1;
		}
	}

	/// <summary>Makes the Dock icon bounce once, or until the app is activated when critical.</summary>
	public static void BounceDock(bool critical = false) =>
		Call(() => mx_dock_bounce(critical ? 1 : 0), "dock bounce");

	// --------------------------------------------------------- dock badge
	[DllImport(Lib)]
	private static extern unsafe void mx_dock_badge(byte* text);

	/// <summary>
	/// Shows a number (or any short text) on top of the app's Dock icon, as though the
	/// application owned its own dock badge. Pass null or "" to clear it.
	/// </summary>
	public static unsafe void SetDockBadge(string? text) =>
		Call(() => { fixed (byte* t = Utf8(text)) mx_dock_badge(t); }, "dock badge");

	// --------------------------------------------------------- Touch ID
	[DllImport(Lib)] static extern int mx_touchid_available();

	/// <summary>True when Touch ID (or another device authentication) is available.</summary>
	public static bool TouchIdAvailable =>
		IsAvailable && Safe(() => mx_touchid_available() == 1);

	/// <summary>
	/// Only one request is tracked; a second AuthenticateAsync replaces it, and the earlier task is
	/// never completed.
	/// </summary>
	private static TaskCompletionSource<bool>? _touchId;

	[DllImport(Lib)]
	private static extern unsafe void mx_touchid_run([MarshalAs(UnmanagedType.LPUTF8Str)] string reason, delegate* unmanaged<int, void> done);

	/// <summary>Asks for device authentication; false when it cannot be offered or the
	/// person cancels.</summary>
	public static unsafe Task<bool> AuthenticateAsync(string reason)
	{
		if (!TouchIdAvailable)
			return Task.FromResult(false);
		// RunContinuationsAsynchronously keeps awaiting code off the native callback thread that
		// completes the task.
		_touchId = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		// If the native call throws, Call logs it and the returned task never completes.
		Call(() => mx_touchid_run(reason, &OnTouchId), "Touch ID");
		return _touchId.Task;
	}

	[UnmanagedCallersOnly]
	private static void OnTouchId(int result)
	{
		if (result != 1)
			Program.Log($"[TouchID] not unlocked: LAError {result}");
		// TrySetResult ignores a second callback for a task that is already complete.
		_touchId?.TrySetResult(result == 1);
	}

	// --------------------------------------------------------- speech
	[DllImport(Lib)]
	private static extern unsafe void mx_speak(byte* text, byte* language);

	[DllImport(Lib)] static extern void mx_speak_stop();

	/// <summary>Speaks text with the system speech synthesizer.</summary>
	public static void Speak(string text, string? language) =>
		Call(() => { unsafe { fixed (byte* t = Utf8(text), l = Utf8(language)) mx_speak(t, l); } }, "speech");

	public static void StopSpeaking() => Call(mx_speak_stop, "stop speech");

	[DllImport(Lib)] static extern int mx_is_speaking();

	public static bool IsSpeaking => IsAvailable && Safe(() => mx_is_speaking() == 1);

	// --------------------------------------------------------- microphone
	[DllImport(Lib)] static extern void mx_mic_stop();

	[DllImport(Lib)]
	private static extern unsafe void mx_mic_request(delegate* unmanaged<int, void> done);

	[DllImport(Lib)]
	private static extern unsafe bool mx_mic_start(delegate* unmanaged<short*, int, void> onPcm);

	/// <summary>
	/// Like the Touch ID request, a new permission request replaces the pending one.
	/// </summary>
	private static TaskCompletionSource<bool>? _micPermission;
	private static Action<ArraySegment<short>>? _onPcm;
	private static readonly object _micGate = new();
	/// <summary>
	/// Current session number; StopMicrophone bumps it so a stale id no longer matches.
	/// </summary>
	private static long _micSession;

	/// <summary>Asks for microphone permission.</summary>
	public static unsafe Task<bool> RequestMicrophoneAsync()
	{
		if (!IsAvailable)
			return Task.FromResult(false);
		_micPermission = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		Call(() => mx_mic_request(&OnMicPermission), "microphone permission");
		return _micPermission.Task;
	}

	[UnmanagedCallersOnly]
	private static void OnMicPermission(int ok) => _micPermission?.TrySetResult(ok == 1);

	/// <summary>Starts capturing PCM samples and returns the session number (0 on failure);
	/// the callback runs on a native thread.</summary>
	public static unsafe long StartMicrophone(Action<ArraySegment<short>> onPcm)
	{
		if (!IsAvailable)
			return 0;
		// The gate orders the handler swap, the native start and the session number against
		// StopMicrophone.
		lock (_micGate)
		{
			// The handler is set before starting, so samples that arrive during the start already
			// have a target.
			_onPcm = onPcm;
			if (!Safe(() => mx_mic_start(&OnPcm)))
			{
				_onPcm = null;
				return 0;
			}
			// Session ids start at 1, so 0 stays free to mean failure.
			return ++_micSession;
		}
	}

	/// <summary>Stops only the recording session that owns the microphone. A newly opened
	/// dictation session is never closed by a late Stop from an earlier one.</summary>
	public static void StopMicrophone(long session)
	{
		lock (_micGate)
		{
			// A stale or zero id does nothing, so a late stop can't end a newer session.
			if (session == 0 || session != _micSession)
				return;
			// Bumping the counter makes a repeated stop with the same id a no-op.
			_micSession++;
			_onPcm = null;
			Call(mx_mic_stop, "stop microphone");
		}
	}

	/// <summary>Stops the session on a worker thread so the UI thread never waits on CoreAudio.</summary>
	public static Task StopMicrophoneLater(long session)
	{
		// The lock and the native stop run on the thread pool, so a slow stop holds up neither the
		// UI nor the caller.
		return Task.Run(() => StopMicrophone(session));
	}

	[UnmanagedCallersOnly]
	private static unsafe void OnPcm(short* samples, int count)
	{
		try
		{
			// The native buffer is valid only during the callback, so samples are copied before
			// the handler sees them.
			var copy = new short[count];
			new ReadOnlySpan<short>(samples, count).CopyTo(copy);
			// _onPcm is read without the lock; a sample may still reach the old handler just as a
			// stop clears it.
			_onPcm?.Invoke(new ArraySegment<short>(copy));
		}
		catch { }
	}

	/// <summary>
	/// Turns any exception into false, so a failing native check reads as "no".
	/// </summary>
	private static bool Safe(Func<bool> f)
	{
		try
		{
			return f();
		}
		catch
		{
			return false;
		}
	}

	// --------------------------------------------------------- audio playback
	[DllImport(Lib)]
	private static extern unsafe double mx_audio_play(byte* path);

	[DllImport(Lib)] static extern void mx_audio_pause();

	[DllImport(Lib)] static extern void mx_audio_resume();

	[DllImport(Lib)] static extern void mx_audio_stop();

	[DllImport(Lib)] static extern double mx_audio_position();

	[DllImport(Lib)] static extern int mx_audio_state();

	/// <summary>Plays a voice message from a file and returns its duration in seconds (-1 on failure).</summary>
	public static unsafe double AudioPlay(string path)
	{
		if (!IsAvailable)
			return -1;
		// The path is encoded before the try; only the native call is guarded.
		var bytes = Utf8(path);
		try
		{
			// A NUL-terminated copy for the native side.
			fixed (byte* p = bytes) return mx_audio_play(p);
		}
		catch (Exception ex)
		{
			Program.Log($"[Native] audio play failed: {ex.Message}");
			return -1;
		}
	}

	public static void AudioPause() => Call(mx_audio_pause, "audio pause");

	public static void AudioResume() => Call(mx_audio_resume, "audio resume");

	public static void AudioStop() => Call(mx_audio_stop, "audio stop");

	/// <summary>Seconds since playback started (0 when unavailable).</summary>
	public static double AudioPosition => IsAvailable ? mx_audio_position() : 0;

	/// <summary>The native player's state, or -1 when unavailable.</summary>
	public static int AudioState => IsAvailable ? mx_audio_state() : -1;

	// --------------------------------------------------------- ring and message sound
	[DllImport(Lib)]
	private static extern unsafe void mx_ring_start(byte* path);

	[DllImport(Lib)] static extern void mx_ring_stop();

	[DllImport(Lib)] static extern void mx_beep();

	/// <summary>
	/// Plays nothing when the library is absent; failures are only logged.
	/// </summary>
	public static unsafe void RingStart(string path)
	{
		var bytes = Utf8(path);
		Call(() => { fixed (byte* p = bytes) mx_ring_start(p); }, "ringtone");
	}

	public static void RingStop() => Call(mx_ring_stop, "ringtone stop");

	public static void Beep() => Call(mx_beep, "message sound");

	// --------------------------------------------------------- recording
	[DllImport(Lib)]
	private static extern unsafe int mx_rec_start(byte* path);

	[DllImport(Lib)] static extern double mx_rec_time();

	[DllImport(Lib)] static extern void mx_rec_stop();

	/// <summary>Starts recording a voice message to a file.</summary>
	public static unsafe bool RecordStart(string path)
	{
		if (!IsAvailable)
			return false;
		var bytes = Utf8(path);
		try
		{
			fixed (byte* p = bytes) return mx_rec_start(p) == 1;
		}
		catch (Exception ex)
		{
			Program.Log($"[Native] record failed: {ex.Message}");
			return false;
		}
	}

	/// <summary>Seconds recorded so far (0 when unavailable).</summary>
	public static double RecordTime => IsAvailable ? mx_rec_time() : 0;

	public static void RecordStop() => Call(mx_rec_stop, "record stop");

	[DllImport(Lib)] static extern void mx_emoji_palette();

	/// <summary>Opens the macOS emoji palette; the chosen emoji reach the focused text field.</summary>
	public static void EmojiPalette() => Call(mx_emoji_palette, "emoji palette");
}
