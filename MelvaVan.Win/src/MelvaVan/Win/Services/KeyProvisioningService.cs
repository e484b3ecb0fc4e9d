using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace MelvaVan.Win.Services;

/// <summary>
/// Holds one ML-KEM-768 key pair at a time. The server encrypts a payload to the public key: the
/// ML-KEM ciphertext (d) carries a 32-byte shared secret that is the AES-256-GCM key for the
/// payload (ct, with nonce n and tag t). Dispose drops the key; the next
/// GeneratePublicKeyBase64Async makes a new pair, so one instance serves every connect attempt.
/// </summary>
public sealed class KeyProvisioningService : IDisposable
{
    private static readonly MLKemParameters KemParameters = MLKemParameters.ml_kem_768;

    // The private key is kept as its encoding so that Dispose can wipe it.
    private byte[]? _privateKey;

    public Task<string> GeneratePublicKeyBase64Async()
    {
        var generator = new MLKemKeyPairGenerator();
        generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), KemParameters));
        var keyPair = generator.GenerateKeyPair();

        Dispose();
        _privateKey = ((MLKemPrivateKeyParameters)keyPair.Private).GetEncoded();
        return Task.FromResult(Convert.ToBase64String(((MLKemPublicKeyParameters)keyPair.Public).GetEncoded()));
    }

    public Task<byte[]> DecryptPayloadAsync(string ct, string n, string t, string d)
    {
        if (_privateKey is null)
        {
            throw new InvalidOperationException("No key pair has been generated. Generate a public key first.");
        }

        var decapsulator = new MLKemDecapsulator(KemParameters);
        decapsulator.Init(MLKemPrivateKeyParameters.FromEncoding(KemParameters, _privateKey));
        var secret = new byte[decapsulator.SecretLength];
        try
        {
            var encapsulation = Convert.FromBase64String(d);
            if (encapsulation.Length != decapsulator.EncapsulationLength)
            {
                throw new InvalidOperationException("The encrypted payload was not made for this key.");
            }

            decapsulator.Decapsulate(encapsulation, 0, encapsulation.Length, secret, 0, secret.Length);

            // BouncyCastle's GCM reads the tag from the end of its input.
            var sealedBytes = Convert.FromBase64String(ct).Concat(Convert.FromBase64String(t)).ToArray();
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(false, new AeadParameters(new KeyParameter(secret), 128, Convert.FromBase64String(n)));
            var plaintext = new byte[gcm.GetOutputSize(sealedBytes.Length)];
            var length = gcm.ProcessBytes(sealedBytes, 0, sealedBytes.Length, plaintext, 0);
            gcm.DoFinal(plaintext, length);
            return Task.FromResult(plaintext);
        }
        catch (Exception ex) when (ex is InvalidCipherTextException or FormatException or ArgumentException)
        {
            throw new InvalidOperationException("The encrypted payload could not be decrypted with this key.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    public void Dispose()
    {
        if (_privateKey is not null)
        {
            CryptographicOperations.ZeroMemory(_privateKey);
            _privateKey = null;
        }
    }
}
