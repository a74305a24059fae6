namespace Shared.Vpn;

/// <summary>
/// The outcome of a tunnel connect; None must stay 0.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    GenericError = 1,
    BadClientCertificate = 2,
    BadServerCertificate = 3,
    BadCACertificate = 4,
    ServerNameError = 5,
    CrlMissing = 6,
    CrlCertRevoked = 7
}
