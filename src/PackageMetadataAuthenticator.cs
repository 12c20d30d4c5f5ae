/*
 * Authenticates a feed before any of its content is read. The constructor imports the trusted
 * ECDSA public key. ReadAndVerifyAsync then fetches metadata.json and its .sig file through the
 * source context, checks the signature and only then deserializes. A bad key, a bad signature or a
 * null document each ends in UpdaterException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Holds the trusted ECDSA public key and accepts metadata.json only with a valid DER signature
/// in metadata.json.sig over its exact bytes.
/// </summary>
internal sealed class PackageMetadataAuthenticator
{
    private readonly ECDsa _key = ECDsa.Create();

    internal PackageMetadataAuthenticator(string trustedPublicKeyPem)
    {
        try
        {
            _key.ImportFromPem(trustedPublicKeyPem);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            // Both exception types become one user-facing message, which the registration test
            // expects word for word; any other exception passes through unchanged.
            throw new UpdaterException("Package updater trusted public key is not a valid ECDSA public key PEM.");
        }
    }

    internal async Task<PackageMetadataDocument> ReadAndVerifyAsync(PackageSourceContext context, CancellationToken cancellationToken)
    {
        var metadataUrl = context.MetadataUri.AbsoluteUri;
        var metadata = await ReadAllBytesAsync(context, metadataUrl, cancellationToken);
        // The signature sits at the metadata URL plus .sig, for example metadata.json.sig in the
        // same folder.
        var signature = await ReadAllBytesAsync(context, metadataUrl + ".sig", cancellationToken);

        if (!_key.VerifyData(metadata, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new UpdaterException("Package metadata signature is not valid for the trusted public key.");
        }

        // The very bytes that were verified are deserialized, so nothing can change between check
        // and parse; a JSON null document gives null and is refused.
        return JsonSerializer.Deserialize(metadata, PackageJsonContext.Default.PackageMetadataDocument)
            ?? throw new UpdaterException("Package metadata is empty.");
    }

    private static async Task<byte[]> ReadAllBytesAsync(PackageSourceContext context, string url, CancellationToken cancellationToken)
    {
        await using var stream = await context.OpenAssetAsync(url, cancellationToken);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }
}
