namespace AlveNix.Core.ViewModels;

/// <summary>
/// Start-up progress shown by the splash window while the mail store opens and the first data
/// loads: one status line and a 0–100 progress value.
/// </summary>
public class SplashViewModel : ViewModelBase
{
    private string _statusText = "Starting…";
    /// <summary>What start-up is doing right now, e.g. "Loading accounts...".</summary>
    public string StatusText
    {
        get => _statusText;
        set
        {
            if (_statusText == value) return;
            _statusText = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    private int _progressValue;
    /// <summary>How far start-up has come, on a 0 to 100 scale; values outside are clamped.</summary>
    public int ProgressValue
    {
        get => _progressValue;
        set
        {
            var clamped = Math.Clamp(value, 0, 100);
            if (_progressValue == clamped) return;
            _progressValue = clamped;
            OnPropertyChanged();
        }
    }
}
