using System.Security.Cryptography;

namespace NorroNix.App.Storage;

/// <summary>
/// One small blob of personal data on disk, shared by every app store holding personal
/// data a bystander should not read: DPAPI-protected (current user) where Windows offers
/// it, atomic writes, size-capped. The bytes are whatever JSON the caller serialised.
/// </summary>
internal sealed class ProtectedStore(string path, long maxBytes)
{
    /// <summary>DPAPI entropy, so the same-user blob cannot be decrypted by generic tooling.</summary>
    private static readonly byte[] Entropy = "NorroNix personal data v1"u8.ToArray();

    /// <summary>%LOCALAPPDATA%\NorroNix, named even before the folder exists (the write makes it).</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "NorroNix");

    /// <summary>The stored JSON, or null when there is nothing (valid) on file.</summary>
    public byte[]? Read()
    {
        try
        {
            var info = new FileInfo(path);
            // Empty or over-cap files count as nothing on file, so the file is never read in full
            // past the cap.
            if (!info.Exists || info.Length == 0 || info.Length > maxBytes) return null;
            byte[] data = File.ReadAllBytes(path);
            // Off Windows the bytes are stored and read back without protection.
            return OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser)
                : data;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException or System.Security.SecurityException) { return null; }
    }

    public bool Write(byte[] data)
    {
        // Checked on the plain data before protection, so the stored blob can still be slightly
        // larger than the cap.
        if (data.Length > maxBytes) return false;
        try
        {
            byte[] stored = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser) : data;
            return Engine.Storage.AtomicFile.TryWrite(path, stored);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Remove the stored blob; it is gone, not blanked.</summary>
    public void Delete()
    {
        // A file that is missing or locked is quietly left as it is.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
