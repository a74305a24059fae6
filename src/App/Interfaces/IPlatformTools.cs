namespace Shared.Client.App.Interfaces;

/// <summary>
/// Hooks into the operating system.
/// </summary>
public interface IPlatformTools
{
    bool Pause { get; set; }

    bool ShouldIBeRunning { get; }

    void ClearCookies();
}
