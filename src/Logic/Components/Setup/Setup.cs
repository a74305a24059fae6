namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profile store behind SetupLogic.
/// </summary>
public class Setup
{
    /// <summary>
    /// Moves profiles and their selection from the old CA fingerprint to the new one. Profiles
    /// are stored once the profile store joins; until then there is none to move.
    /// </summary>
    public Task MigrateProfilesCaFingerprintsAsync(string currentFingerprint, string nextFingerprint)
    {
        return Task.CompletedTask;
    }
}
