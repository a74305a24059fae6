/*
 * Plain property bags, one per kind of call, that the ContractLogic classes wrap and read through
 * Contract. Every member is a nullable string, a bool, a Guid or a nullable class, so a contract
 * built with nothing set holds null, false or Guid.Empty. The logic classes mark the strings they
 * need with ! and do no checks of their own.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

// The payloads of the UI's calls, as EmpowerRpcService fills them from the call's parameters.

public class EmptyContract;

/// <summary>
/// Used by the response classes that read only Id, and by the fallback-profile ones that read
/// nothing at all.
/// </summary>
public class RespondGenericContract
{
    public string? Id { get; set; }
}

public class SetProfileContract
{
    public string? Profile { get; set; }
}

public class SetAutoStartContract
{
    public bool AutoStart { get; set; }
}

public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}

public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}

public class VerifyUserApprovalContract;

/// <summary>
/// SetMimeUrlContractLogic reads both members; ValidateUrlContractLogic reads only Url.
/// </summary>
public class UrlContract
{
    public string? Url { get; set; }

    /// <summary>
    /// Copied to ShouldAutoLogin after the profile is switched to or created.
    /// </summary>
    public bool AutoLogin { get; set; }
}

public class SetLocaleContract
{
    public string? Locale { get; set; }
}

public class LoginCredentialsContract
{
    public string? Username { get; set; }

    public string? Password { get; set; }

    public bool RememberMe { get; set; }

    public bool UseStoredCredentials { get; set; }
}

public class LoginSamlContract
{
    public Guid LiveAppInstance { get; set; }

    public bool SwitchUser { get; set; }
}

public class LoginCertificateContract
{
    public string? Thumbprint { get; set; }

    public string? Pin { get; set; }

    public bool CancelPin { get; set; }

    public bool Refresh { get; set; }
}

public class LoginMfaCodeContract
{
    public string? Pin { get; set; }
}

/// <summary>
/// Same shape as RespondGenericContract; RespondMotdContractLogic reads its Id.
/// </summary>
public class MessageOfTheDayContract
{
    public string? Id { get; set; }
}

/// <summary>
/// Same shape as RespondGenericContract; RespondMfaPushContractLogic reads its Id.
/// </summary>
public class UserActionContract
{
    public string? Id { get; set; }
}

public class RespondReasonContract
{
    public string? Id { get; set; }

    public string? Reason { get; set; }
}

public class RespondCredentialsContract
{
    public string? Id { get; set; }

    public string? Password { get; set; }
}

public class RespondCertificatePinContract
{
    public string? Id { get; set; }

    public string? Pin { get; set; }
}

/// <summary>
/// Pin here goes to RespondFido2Async, not to a one-time code response.
/// </summary>
public class RespondMfaContract
{
    public string? Id { get; set; }

    public string? Pin { get; set; }
}

public class AppTriggeredContract
{
    public string? Id { get; set; }

    public Guid LiveAppInstance { get; set; }
}

public class AppCancelledContract
{
    public string? Id { get; set; }
}

public class SetSystemInformationContract
{
    public string? Locale { get; set; }

    public string? Os { get; set; }

    public string? DeviceId { get; set; }

    /// <summary>
    /// Passed whole to SetSystemInformation, not split into name and version.
    /// </summary>
    public BrowserInformation? Browser { get; set; }

    public string? Host { get; set; }
}

/// <summary>
/// The web UI's browser, as it sends it with systemInformation.
/// </summary>
public class BrowserInformation
{
    public string? Name { get; set; }

    public string? Version { get; set; }
}
