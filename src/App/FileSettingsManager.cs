using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// ISettingsManager as one JSON file in the data folder, settings.json, holding these properties.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    private readonly Lock _saving = new();

    private string? _path;

    public static FileSettingsManager Load(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        var path = Path.Combine(dataFolder, "settings.json");
        var settings = Serializer.ToObject<FileSettingsManager>(File.Exists(path) ? File.ReadAllText(path) : null) ?? new FileSettingsManager();
        settings._path = path;
        return settings;
    }

    public string? Profile { get; set { field = value; Save(); } }

    public bool IsService { get; init; }

    public bool IsWeb { get; init; }

    public IReadOnlyList<string>? DefaultProfiles { get; init; }

    public Uri? ControllerUrl { get; init; }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set { field = value; Save(); } } = [];

    public bool AutoSaml { get; set { field = value; Save(); } }

    public bool NoIntroMessage { get; set { field = value; Save(); } }

    public bool AutoStart { get; set { field = value; Save(); } }

    public bool PinCaching { get; set { field = value; Save(); } }

    public TimeoutSettings TimeoutSettings { get; init; } = new();

    /// <summary>
    /// The files of the stand-in smart card, FIDO2 key and user input (stubs/Devices); none when unset.
    /// </summary>
    public string? SmartCard { get; init; }

    public string? SecurityKey { get; init; }

    public string? UserInput { get; init; }

    public UiControllerSettingsContract? UiControllerSettings { get; set { field = value; Save(); } }

    public Dictionary<string, string> ConfirmedMessagesOfTheDay { get; init; } = new();

    public void AddOrUpdateConfirmedMessageOfTheDay(string controllerHost, string message)
    {
        ConfirmedMessagesOfTheDay[controllerHost] = message;
        Save();
    }

    /// <summary>
    /// Back to a first start: the file goes, and what the program wrote is forgotten.
    /// </summary>
    public void Wipe()
    {
        var path = _path;
        _path = null;
        (Profile, ProfilesControlledByAdminCollectives, AutoSaml, NoIntroMessage, AutoStart, PinCaching, UiControllerSettings) = (null, [], false, false, false, false, null);
        ConfirmedMessagesOfTheDay.Clear();
        File.Delete(path!);
        _path = path;
    }

    /// <summary>
    /// Nothing is written while the file is being read; one writer at a time replaces the whole file, so readers never see half of it.
    /// </summary>
    private void Save()
    {
        if (_path != null)
        {
            lock (_saving)
            {
                File.WriteAllText(_path + ".tmp", this.ToJson(Serializer.IndentedJson));
                File.Move(_path + ".tmp", _path, true);
            }
        }
    }
}
