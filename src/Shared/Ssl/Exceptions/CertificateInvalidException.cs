namespace Shared.Ssl.Exceptions;

/// <summary>
/// The controller's TLS certificate was rejected. InvalidCa: it does not chain to the pinned CA.
/// </summary>
public class CertificateInvalidException(bool invalidCa)
    : Exception(invalidCa ? "The certificate of the controller is not issued by its known CA." : "No CA certificate of the controller is stored.")
{
    public bool InvalidCa { get; } = invalidCa;
}
