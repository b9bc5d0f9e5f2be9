namespace NorroNix.Engine.Cos;

using System.Linq;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// Standard security handler, revision 6 (AESV3, AES-256), for writing only: Compress can
/// put password protection on its output. Reading a password-protected PDF goes through
/// PDFium.
///
/// The hash is Algorithm 2.B of ISO 32000-2 7.6.4.3.3; streams and strings are encrypted
/// with AES-CBC under the file key, which /UE and /OE wrap and /Perms confirms.
/// </summary>
internal sealed class PdfEncryption
{
    /// <summary>The /P value with every permission bit set.</summary>
    public const int AllPermissions = -4;

    private readonly byte[] _fileKey;

    private PdfEncryption(byte[] fileKey, CosDict dictionary)
    {
        _fileKey = fileKey;
        Dictionary = dictionary;
    }

    /// <summary>The Encrypt dictionary the trailer points at.</summary>
    public CosDict Dictionary { get; }

    /// <summary>
    /// Builds a handler with a random file key and salts. Without an owner password a random
    /// one is used, so it stays unknown.
    /// </summary>
    public static PdfEncryption Create(string? userPassword, string? ownerPassword = null, int permissions = AllPermissions)
    {
        // A random owner password is never returned, so nobody can open the file with owner
        // rights.
        byte[] userBytes = PasswordBytes(userPassword), ownerBytes = ownerPassword is null ? RandomNumberGenerator.GetBytes(32) : PasswordBytes(ownerPassword);
        byte[] fileKey = RandomNumberGenerator.GetBytes(32);

        // /U: 32 hash bytes, 8 validation salt, 8 key salt; /UE: fileKey under the key hash.
        byte[] userKeySalt = RandomNumberGenerator.GetBytes(8), userValueSalt = RandomNumberGenerator.GetBytes(8);
        // The user hash takes an empty user key, and /U is 48 bytes: hash, then validation salt,
        // then key salt.
        byte[] u = [.. Hash(userBytes, userValueSalt, []), .. userValueSalt, .. userKeySalt];
        // The IV is zero and there is no padding, because the 32-byte key is exactly two blocks.
        byte[] ue = AesNoPadding(Hash(userBytes, userKeySalt, []), fileKey);

        // /O and /OE likewise, each hash taken together with /U.
        byte[] ownerKeySalt = RandomNumberGenerator.GetBytes(8), ownerValueSalt = RandomNumberGenerator.GetBytes(8);
        // Owner hashes include the full 48-byte /U, so /U must be built before /O.
        byte[] o = [.. Hash(ownerBytes, ownerValueSalt, u), .. ownerValueSalt, .. ownerKeySalt];
        byte[] oe = AesNoPadding(Hash(ownerBytes, ownerKeySalt, u), fileKey);

        // /Perms: permission bits, 'T' for encrypted metadata, "adb" and four random bytes,
        // AES-ECB encrypted under the file key.
        var block = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(block, permissions);
        // Bytes 4 to 7 are the high bits of the 64-bit permission field and are always set.
        block[4] = block[5] = block[6] = block[7] = 0xFF;
        block[8] = (byte)'T'; block[9] = (byte)'a'; block[10] = (byte)'d'; block[11] = (byte)'b';
        RandomNumberGenerator.Fill(block.AsSpan(12, 4));
        using var aes = Aes.Create();
        aes.Key = fileKey;
        // A single ECB block under the file key lets a reader confirm the unwrapped key and the
        // permissions.
        byte[] perms = aes.EncryptEcb(block, PaddingMode.None);

        var standardCrypt = new CosDict { ["CFM"] = new CosName("AESV3"), ["AuthEvent"] = new CosName("DocOpen"), ["Length"] = CosNumber.Of(32) };
        var dictionary = new CosDict
        {
            ["Filter"] = new CosName("Standard"), ["V"] = CosNumber.Of(5), ["R"] = CosNumber.Of(6), ["Length"] = CosNumber.Of(256),
            ["CF"] = new CosDict { ["StdCF"] = standardCrypt }, ["StmF"] = new CosName("StdCF"), ["StrF"] = new CosName("StdCF"),
            ["O"] = new CosString(o), ["U"] = new CosString(u), ["OE"] = new CosString(oe), ["UE"] = new CosString(ue),
            ["P"] = CosNumber.Of(permissions), ["Perms"] = new CosString(perms), ["EncryptMetadata"] = new CosBool(true),
        };
        return new PdfEncryption(fileKey, dictionary);
    }

    /// <summary>A stream's data as an encrypted stream wants it: a random IV, then AES-CBC with PKCS#7.</summary>
    public byte[] Encrypt(byte[] data)
    {
        using Aes aes = Aes.Create();
        aes.Key = _fileKey;
        // Each call draws a new IV, so the same string encrypts to different bytes each time.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] cipher = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
        return [.. iv, .. cipher];
    }

    /// <summary>
    /// The same tree with every string encrypted. Arrays and dictionaries are copied, other
    /// values are shared with the source document.
    /// </summary>
    public CosObject EncryptStrings(CosObject obj, int depth = 0)
    {
        if (depth > CosParser.MaxDepth)
        {
            throw new CosException("Objects are nested too deeply to encrypt.");
        }
        switch (obj)
        {
            case CosString { Bytes: var data }:
                return new CosString(Encrypt(data));
            case CosArray { Items: var items }:
                return new CosArray(items.Select(i => EncryptStrings(i, depth + 1)));
            case CosDict dict:
                {
                    var copy = new CosDict();
                    foreach (var (key, value) in dict.Entries)
                    {
                        copy[key] = EncryptStrings(value, depth + 1);
                    }
                    return copy;
                }
            default:
                return obj;
        }
    }

    /// <summary>UTF-8 of the password, NFKC-normalized, cut to 127 bytes (the format's limit).</summary>
    internal static byte[] PasswordBytes(string? password)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes((password ?? "").Normalize(NormalizationForm.FormKC));
        // Cutting at 127 bytes can split a multi-byte character; readers cut in the same way, so
        // the hash still matches.
        return utf8.Length <= PdfDocument.MaxPasswordBytes ? utf8 : utf8[..PdfDocument.MaxPasswordBytes];
    }

    /// <summary>
    /// Algorithm 2.B of ISO 32000-2 7.6.4.3.3; the user key is empty for user hashes and /U
    /// for owner ones. Starts from SHA-256 and folds the K1 chain through whichever of
    /// SHA-256/384/512 its own checksum picks, for at least 64 rounds.
    /// </summary>
    internal static byte[] Hash(byte[] password, byte[] salt, byte[] userKey)
    {
        byte[] k = SHA256.HashData([.. password, .. salt, .. userKey]);
        using var aes = Aes.Create();
        for (int round = 0; ; round++)
        {
            var input = (byte[])[.. password, .. k, .. userKey];
            // K1 is password, K and user key repeated 64 times, so its length is a multiple of 64
            // and of the AES block, as needed with no padding.
            byte[] k1 = Enumerable.Repeat(input, 64).SelectMany(x => x).ToArray();
            aes.Key = k[..16];
            byte[] e = aes.EncryptCbc(k1, k[16..32], PaddingMode.None);
            // The sum mod 3 of the first 16 bytes matches the 128-bit big-endian value mod 3,
            // because 256 leaves a remainder of 1 mod 3.
            int checksum = e.Take(16).Sum(b => b) % 3;
            k = checksum switch { 0 => SHA256.HashData(e), 1 => SHA384.HashData(e), _ => SHA512.HashData(e) };
            // The loop runs at least 64 rounds, then stops once the last byte of E is no greater
            // than round minus 32, counting from zero.
            if (round >= 63 && e[^1] <= round - 31)
            {
                // SHA-384 and SHA-512 give longer results, so only the first 32 bytes are the key.
                return k[..32];
            }
        }
    }

    private static byte[] AesNoPadding(byte[] key, byte[] data)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(data, new byte[16], PaddingMode.None);
    }
}
