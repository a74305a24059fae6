using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App;

/// <summary>
/// The application state sent with every current state: setup, update progress, the last profile
/// switch and the user's settings, read from the settings at start.
/// </summary>
public class AppSettings(Setup setup, ClientType clientType, ISettingsManager settingsManager)
{
    public Setup Setup { get; } = setup;

    public ClientType ClientType { get; } = clientType;

    public UpdateClientData UpdateClientData { get; } = new();

    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public bool AutoSaml { get; set; } = settingsManager.AutoSaml;

    public bool NoIntroMessage { get; set; } = settingsManager.NoIntroMessage;

    public bool AutoStart { get; set; } = settingsManager.AutoStart;

    public bool PinCaching { get; set; } = settingsManager.PinCaching;

    public string? BrowserHost { get; set; }

    /// <summary>
    /// A platform's key for the credentials it stores; the data folder's storage uses none.
    /// </summary>
    [JsonIgnore]
    public string? CryptoKey { get; }
}

public class UpdateClientData
{
    public string? UpdateLink { get; set; }

    public bool IsUpgradableGnomeSoftware { get; set; }

    public bool IsDownloading { get; set; }

    public bool HasError { get; set; }

    public bool IsClientUpdating { get; set; }

    public string? ErrorMessage { get; set; }
}
