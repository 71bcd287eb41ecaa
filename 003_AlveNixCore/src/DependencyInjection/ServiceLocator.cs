namespace AlveNix.Core.DependencyInjection;

/// <summary>
/// The host's service container for code that is created by a framework (views built by XAML)
/// and so cannot take its services through a constructor. The host sets <see cref="Provider"/>
/// once its container is built.
/// </summary>
public static class ServiceLocator
{
    public static IServiceProvider? Provider { get; set; }

    /// <summary>The registered service, or null when none is registered or no container is set yet.</summary>
    public static T? GetOptional<T>() where T : class
        => Provider?.GetService(typeof(T)) as T;
}
