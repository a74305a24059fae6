// Stand-in for a smart card in its reader (a device, not rebuilt): the card's certificate and key
// come from a JSON file, { "Pin": "...", "Pkcs12": "<base64 PKCS#12 without password>" }, and it
// signs only with the right PIN. Compiled into the program, which names the file in a setting.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Devices;

public sealed class SmartCard
{
    private readonly CardFile _file;

    private SmartCard(CardFile file)
    {
        _file = file;
        using var card = LoadPkcs12();
        Certificate = X509CertificateLoader.LoadCertificate(card.RawData);
    }

    /// <summary>
    /// The card's certificate, without its key.
    /// </summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// The card in the reader, or null when there is none.
    /// </summary>
    public static SmartCard? Open(string? path)
    {
        return File.Exists(path) ? new SmartCard(JsonSerializer.Deserialize<CardFile>(File.ReadAllText(path))!) : null;
    }

    /// <summary>
    /// RSA-SHA256 (PKCS#1) signature with the card's key.
    /// </summary>
    public byte[] Sign(byte[] data, string? pin)
    {
        if (pin != _file.Pin)
        {
            throw new DevicePinException(pin == null);
        }

        using var card = LoadPkcs12();
        using var key = card.GetRSAPrivateKey()!;
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private X509Certificate2 LoadPkcs12() => X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(_file.Pkcs12), null);

    private record CardFile(string Pin, string Pkcs12);
}

/// <summary>
/// The device refused: no PIN was given where it needs one, or a wrong one.
/// </summary>
public class DevicePinException(bool pinRequired) : Exception(pinRequired ? "PIN required" : "Wrong PIN");
