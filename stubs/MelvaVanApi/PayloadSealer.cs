// Stand-in server code: the server's side of the payload format (see ../shared/DESIGN.md). The
// tests compile this file too, to encrypt payloads as the server does.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace MelvaVanApi;

public sealed record SealedPayload(string Ct, string N, string T, string D);

public static class PayloadSealer
{
    /// <summary>
    /// Encapsulates a shared secret to the ML-KEM-768 public key and encrypts the plaintext with it
    /// as the AES-256-GCM key. Throws FormatException or ArgumentException on a bad public key.
    /// </summary>
    public static SealedPayload Seal(string publicKeyBase64, byte[] plaintext)
    {
        var parameters = MLKemParameters.ml_kem_768;
        var encapsulator = new MLKemEncapsulator(parameters);
        encapsulator.Init(MLKemPublicKeyParameters.FromEncoding(parameters, Convert.FromBase64String(publicKeyBase64)));
        var encapsulation = new byte[encapsulator.EncapsulationLength];
        var secret = new byte[encapsulator.SecretLength];
        encapsulator.Encapsulate(encapsulation, 0, encapsulation.Length, secret, 0, secret.Length);

        var nonce = new byte[12];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(nonce);
        }

        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(secret), 128, nonce));
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        var length = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, length);

        // GCM writes the 16-byte tag after the ciphertext.
        var tagStart = output.Length - 16;
        return new SealedPayload(
            Convert.ToBase64String(output, 0, tagStart),
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(output, tagStart, 16),
            Convert.ToBase64String(encapsulation));
    }
}
