using Shared.Client.App.Interfaces;

namespace Shared.Client.App;

/// <summary>
/// This back end keeps running whatever the OS does, and opens no web view, so it holds no cookies.
/// </summary>
public class PlatformTools : IPlatformTools
{
    public bool Pause { get; set; }

    public bool ShouldIBeRunning => true;

    public void ClearCookies()
    {
    }
}
