namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The bearer payload: "Bearer " + base64 of this object's JSON.
/// </summary>
public class AuthTokenContract
{
    public string ClaimsToken { get; set; } = "";

    /// <summary>
    /// The device claims as an unsigned token; sent for authorization only.
    /// </summary>
    public string? UntrustedClaimsToken { get; set; }
}
