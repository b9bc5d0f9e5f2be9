using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroNix.Licensing;

/// <summary>
/// Checks and issues NorroNix Business Licence keys.
///
/// A key is a JSON licence, ECDSA-signed with the vendor's key and wrapped so a person can copy
/// it: base64 of the UTF-8 JSON, a '.', then base64 of the raw signature, between two marker
/// lines. The shipped application holds only the public half of that key, so only the vendor
/// can issue a key it accepts.
/// </summary>
public static class LicenseKey
{
    /// <summary>The text a key begins with.</summary>
    public const string Begin = "-----BEGIN NORRONIX LICENSE-----";

    /// <summary>The text a key ends with.</summary>
    public const string End = "-----END NORRONIX LICENSE-----";

    // The only key the shipped application trusts. The private half stays with the vendor and
    // never ships.
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJBAvxBn0cU4V05sG6I7RMPWwsZ3SWBMg0EaYo97DKHG6jqIXhdeCQ347klgjxhHkpgYulfZTI401LgIfCNEUwg==";

    // A generous bound on pasted text, so a mis-dropped file is refused rather than parsed.
    private const int MaxKeyChars = 8192;

    /// <summary>
    /// Checks pasted key text against the public key the shipped application trusts.
    /// </summary>
    /// <param name="text">The pasted key: marker lines plus a wrapped body.</param>
    /// <param name="problem">Where the check failed; <c>null</c> when the licence is valid.</param>
    /// <returns>The licence, or <c>null</c> when the key is not valid here.</returns>
    public static BusinessLicense? Verify(string? text, out string? problem) =>
        Verify(text, PublicKey, out problem);

    // The check proper, against any public key, so the tests prove it without shipping a
    // developer key.
    internal static BusinessLicense? Verify(string? text, string publicKey, out string? problem)
    {
        // Every return path below leaves problem set, or leaves it null only when a licence comes
        // back.
        problem = null;
        // The length bound is checked before any search or decode, so oversized text costs no
        // parsing.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxKeyChars)
        {
            problem = "That isn't a NorroNix licence key.";
            return null;
        }

        // Ordinal search: the markers are fixed ASCII text and must not match under culture rules.
        var begin = text.IndexOf(Begin, StringComparison.Ordinal);
        var end = text.IndexOf(End, StringComparison.Ordinal);
        // End must come after Begin. Text with only one marker, or with them reversed, is refused
        // here.
        if (begin < 0 || end < begin)
        {
            problem = "That isn't a NorroNix licence key. Copy everything from BEGIN to END.";
            return null;
        }

        // Everything between the markers is the body. Mail clients and wrapped text scatter
        // whitespace through it, so we remove that first. Base64url body.signature, no padding.
        var body = new string(
            text[(begin + Begin.Length)..end].Where(c => !char.IsWhiteSpace(c)).ToArray());

        // A missing dot gives -1. The slices below stay in range, and the dot <= 0 check then
        // refuses the key.
        var dot = body.IndexOf('.', StringComparison.Ordinal);
        byte[] data, signature;
        try
        {
            // Math.Max keeps the slice at [..0] when there is no dot, so decoding sees an empty
            // string rather than throwing on a negative range.
            data = Base64UrlDecode(body[..Math.Max(dot, 0)]);
            // With no dot this is the whole body. It is decoded only so that a format error gives
            // the damaged-key message.
            signature = Base64UrlDecode(body[(dot + 1)..]);
        }
        catch (FormatException)
        {
            problem = "The licence key is damaged. Copy it again, exactly as you received it.";
            return null;
        }

        // An empty payload or empty signature is refused here, before any cryptographic check
        // runs.
        if (dot <= 0 || data.Length == 0 || signature.Length == 0)
        {
            problem = "The licence key is damaged. Copy it again, exactly as you received it.";
            return null;
        }

        // The signature is checked before any JSON is parsed, so unsigned bytes never reach the
        // deserializer.
        using (var key = ECDsa.Create())
        {
            // The public key text is standard base64 SubjectPublicKeyInfo, not the base64url used
            // in the key body.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // VerifyData hashes data with SHA-256 itself, matching SignData in Issue. The two must
            // use the same hash.
            if (!key.VerifyData(data, signature, HashAlgorithmName.SHA256))
            {
                problem = "This licence key wasn't issued by TordaVex, or it has been changed.";
                return null;
            }
        }

        BusinessLicense? license;
        try
        {
            license = JsonSerializer.Deserialize<BusinessLicense>(data, Json);
        }
        catch (JsonException)
        {
            // Malformed JSON ends up in the same refusal as a licence that fails the checks below.
            license = null;
        }

        // The signature says the vendor issued these bytes. A value that still breaks the
        // licence model is a bug at the vendor end, so refuse the key rather than crash.
        if (license is null || string.IsNullOrWhiteSpace(license.Id) ||
            string.IsNullOrWhiteSpace(license.Licensee) || license.Seats < 1)
        {
            problem = "The licence key couldn't be read. Contact support@vendor.example.";
            return null;
        }

        return license;
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        // Keys that are null (expires) stay explicit so the format reads the same either way
        // round.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Signs a licence with the private key: the vendor's half, which never ships.
    /// </summary>
    /// <param name="licence">The licence to issue.</param>
    /// <param name="privateKey">The ECDsa P-256 private key.</param>
    public static string Issue(BusinessLicense licence, ECDsa privateKey)
    {
        // The exact bytes signed here are what Verify checks. Re-serialising after signing would
        // break the signature.
        var data = JsonSerializer.SerializeToUtf8Bytes(licence, Json);
        var signature = privateKey.SignData(data, HashAlgorithmName.SHA256);

        // Base64url uses no '.', so the first dot always separates payload from signature.
        var body = Base64UrlEncode(data) + "." + Base64UrlEncode(signature);

        // Wrap so mail clients and hand-typing stand a chance.
        var wrapped = new StringBuilder(Begin).Append('\n');
        // Bodies are split into 64-character lines. A 150-character body becomes lines of 64, 64
        // and 22.
        for (var i = 0; i < body.Length; i += 64)
        {
            wrapped.Append(body, i, Math.Min(64, body.Length - i)).Append('\n');
        }
        return wrapped.Append(End).Append('\n').ToString();
    }

    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string text)
    {
        // This reverses Base64UrlEncode: the URL-safe characters go back to standard base64.
        var padded = text.Replace('-', '+').Replace('_', '/');
        // With padding stripped, length mod 4 is 0, 2 or 3. A remainder of 1 can't come from any
        // byte count, so it throws FormatException.
        var padding = padded.Length % 4 == 0 ? "" : padded.Length % 4 == 2 ? "==" :
            padded.Length % 4 == 3 ? "=" : throw new FormatException();
        return Convert.FromBase64String(padded + padding);
    }
}
