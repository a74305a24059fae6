namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a client certificate, which may sit on a card behind a PIN.
/// </summary>
public class CertificateIdentityProvider(string? name) : IdentityProvider(name)
{
    public SecureCertificate? SecureCertificate { get; set; }
}

/// <summary>
/// The chosen certificate, with its PIN while PIN caching keeps it.
/// </summary>
public class SecureCertificate
{
    public string? Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin = null;
    }
}
