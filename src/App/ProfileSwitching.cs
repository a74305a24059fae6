namespace Shared.Client.App;

public enum ProfileSwitching
{
    Switching,
    Done
}

/// <summary>
/// The last profile switch, as the UI shows it.
/// </summary>
public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; init; }

    public DateTimeOffset Timestamp { get; init; }
}
