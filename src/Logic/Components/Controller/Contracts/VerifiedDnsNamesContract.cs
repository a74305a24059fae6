namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The claims of a licence-signed token vouching for controller host names, in plain form or hashed.
/// </summary>
public class VerifiedDnsNamesContract
{
    public DateTime Expiration { get; set; }

    public List<string>? Names { get; set; } = new();

    public List<string>? Hashes { get; set; } = new();
}
