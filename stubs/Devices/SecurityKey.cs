// Stand-in for a FIDO2 security key (a device, not rebuilt): one ES256 credential whose private key
// comes from a JSON file, { "PrivateKey": "<PKCS#8 PEM>", "Pin": "..." or null }. It answers an
// assertion request as a key does, after the PIN when one is set. Compiled into the program, which
// names the file in a setting.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Devices;

public sealed class SecurityKey
{
    private readonly KeyFile _file;

    private SecurityKey(KeyFile file)
    {
        _file = file;
    }

    /// <summary>
    /// The key asks for its PIN before it answers.
    /// </summary>
    public bool HasPin => _file.Pin != null;

    /// <summary>
    /// The key plugged in, or null when there is none.
    /// </summary>
    public static SecurityKey? Open(string? path)
    {
        return File.Exists(path) ? new SecurityKey(JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(path))!) : null;
    }

    /// <summary>
    /// The authenticator data (SHA-256 of the relying party id, flags, sign count) and the
    /// signature of it followed by the client data hash. The key keeps no sign count (0).
    /// </summary>
    public (byte[] AuthenticatorData, byte[] Signature) GetAssertion(string relyingPartyId, byte[] clientDataHash, string? pin)
    {
        if (pin != _file.Pin)
        {
            throw new DevicePinException(pin == null);
        }

        var authenticatorData = new byte[37];
        SHA256.HashData(Encoding.UTF8.GetBytes(relyingPartyId)).CopyTo(authenticatorData, 0);
        authenticatorData[32] = (byte)(HasPin ? 0x05 : 0x01);
        using var key = ECDsa.Create();
        key.ImportFromPem(_file.PrivateKey);
        return (authenticatorData, key.SignData([.. authenticatorData, .. clientDataHash], HashAlgorithmName.SHA256));
    }

    private record KeyFile(string PrivateKey, string? Pin);
}
