namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A PEM certificate: the CA, the next CA or a signed client certificate.
/// </summary>
public class CertificateContract
{
    public string? Certificate { get; set; }
}

/// <summary>
/// The PEM public key the controller signs into a VPN client certificate.
/// </summary>
public class PublicKeyContract
{
    public string PublicKey { get; set; } = "";
}
