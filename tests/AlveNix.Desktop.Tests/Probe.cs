using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(AlveNix.Desktop.Tests.Probe))]
namespace AlveNix.Desktop.Tests;
public class Probe
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AlveNix.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    [AvaloniaFact]
    public void Lifetime()
    {
        Assert.Fail("lifetime: " + Application.Current?.ApplicationLifetime?.GetType().FullName + " app " + Application.Current?.GetType());
    }
}
