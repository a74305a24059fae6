using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
/// Packs the log file, and what the current session adds, into a zip for the UI or the controller.
/// </summary>
public class LogPackageHandler
{
    /// <summary>
    /// The session writes its own files into the given folder and returns the app shortcuts.
    /// </summary>
    public event Func<string, Task<AppShortcutStore>>? OnSaveLogsAsync;

    /// <summary>
    /// Returns the path of the zip.
    /// </summary>
    public async Task<string> SaveLogsAsync()
    {
        var folder = Directory.CreateTempSubdirectory("logs-").FullName;
        if (Log.FilePath != null && File.Exists(Log.FilePath))
        {
            File.Copy(Log.FilePath, Path.Combine(folder, Path.GetFileName(Log.FilePath)));
        }

        if (OnSaveLogsAsync != null)
        {
            var shortcuts = await OnSaveLogsAsync(folder).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(folder, "app-shortcuts.json"), shortcuts.ToJson()).ConfigureAwait(false);
        }

        var zipPath = folder + ".zip";
        ZipFile.CreateFromDirectory(folder, zipPath);
        Directory.Delete(folder, true);
        return zipPath;
    }
}
