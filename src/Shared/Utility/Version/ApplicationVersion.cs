using System.Reflection;

namespace Shared.Utility.Version;

/// <summary>
/// The running program's version, from its assembly's informational version.
/// </summary>
public class ApplicationVersion
{
    public string Version { get; private init; } = "";

    public static ApplicationVersion Current()
    {
        var assembly = typeof(ApplicationVersion).Assembly;
        return new ApplicationVersion
        {
            Version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "",
        };
    }
}
