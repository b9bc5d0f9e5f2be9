using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorroNix.Licensing;

/// <summary>
/// Everything licensing reads and writes, gathered in one place.
///
/// Per machine, under the system-wide data folder (ProgramData):
/// the optional license.key an administrator places there.
///
/// <para>
/// Per user, under the user's own data folder (LocalAppData):
/// the licence key the user installed, next to the trial record.
/// </para>
///
/// <para>
/// Either folder's key can be refused. The trial is the last resort and keeping it intact
/// takes a little ceremony, because deleting a folder must not restart it.
/// </para>
/// </summary>
public sealed class LicenseStore
{
    private readonly string _userFolder;
    private readonly string _machineFolder;
    private readonly bool _useRegistry;
    private readonly string _publicKey;

    /// <summary>The store for this computer and the signed-in user.</summary>
    public LicenseStore() : this(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "NorroNix"),
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroNix"),
        OperatingSystem.IsWindows(),
        LicenseKey.PublicKey)
    {
    }

    // Injectable so a test can aim the store at a scratch folder, switch the registry off,
    // and sign with its own key pair.
    internal LicenseStore(string userFolder, string machineFolder, bool useRegistry, string publicKey)
    {
        _publicKey = publicKey;
        _userFolder = userFolder;
        _machineFolder = machineFolder;
        _useRegistry = useRegistry;
    }

    /// <summary>Where "Install a key" writes, and where a personal pasted key lives: one file.</summary>
    public string UserKeyPath => Path.Combine(_userFolder, "license.key");

    private string TrialPath => Path.Combine(_userFolder, "trial.dat");

    /// <summary>Works out this computer's licensing state for the given organisation.</summary>
    public LicenseStatus Status(OrganizationInfo organization, DateTimeOffset now)
    {
        // The licence is looked up first, since a verified key means the trial record need not be
        // touched.
        var (license, keyProblem) = FindLicense();
        // Local date, so the day boundary follows the user's clock rather than UTC.
        var today = DateOnly.FromDateTime(now.LocalDateTime);

        // The trial is read lazily: a machine that always arrives with a key never needs the
        // record, and one in an organisation starts it on a real day of use.
        var started = organization.IsOrganization && license is null ? TrialStarted(today) : today;
        // When there is a licence or no organisation, started is just today and Evaluate does not
        // use it.
        return LicenseStatus.Evaluate(organization, license, keyProblem, today, started);
    }

    /// <summary>
    /// The existing licence, read from every place a key may legitimately reside, plus why the
    /// first refused key failed verification (none when a key verified).
    /// </summary>
    public (BusinessLicense? License, string? KeyProblem) FindLicense()
    {
        // Only the first refusal is kept, so the reported reason matches the highest-priority
        // source.
        string? firstFailure = null;
        foreach (var pasted in CandidateKeys())
        {
            var license = LicenseKey.Verify(pasted, _publicKey, out var problem);
            if (license is not null)
            {
                return (license, null);
            }

            // A later valid key still wins. firstFailure is reported only when every candidate was
            // refused.
            firstFailure ??= problem;
        }

        return (null, firstFailure);
    }

    /// <summary>
    /// Checks pasted key text and, when it is valid, keeps one copy per user where the app
    /// looks for it at every start. (The machine folder is the IT handoff path; per-user
    /// install never tries to write it.)
    /// </summary>
    public BusinessLicense? Install(string keyText, out string? problem)
    {
        var license = LicenseKey.Verify(keyText, _publicKey, out problem);
        if (license is null)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(_userFolder);
            // The key is written to a staging file and moved into place, so a failed write never
            // leaves a half-written license.key.
            var staged = UserKeyPath + ".tmp";
            // The trimmed text plus a newline is stored. ReadSmall refuses empty files, so the
            // stored key is never empty.
            File.WriteAllText(staged, keyText.Trim() + Environment.NewLine);
            // overwrite replaces an earlier key. Renewing through the UI keeps a single user file.
            File.Move(staged, UserKeyPath, overwrite: true);
            return license;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            problem = "The key is valid, but it couldn't be saved (" + e.Message + ").";
            return null;
        }
    }

    /// <summary>Forgets a key the user pasted, so the trial can speak again. Machine keys stay.</summary>
    public void RemoveUserKey()
    {
        try
        {
            // Deleting a missing file doesn't throw, so removing twice is harmless.
            File.Delete(UserKeyPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Locked or not ours to delete: the key stays.
        }
    }

    // Machine policy first (HKLM), then this user's (HKCU), then the two key files. Several
    // keys at once are allowed: the first valid one wins, so renewing never means uninstalling.
    private IEnumerable<string> CandidateKeys()
    {
        // Both tests are needed: the flag lets tests skip the registry, and the platform check
        // guards the registry API.
        if (_useRegistry && OperatingSystem.IsWindows())
        {
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                string? policy = null;
                try
                {
                    using var key = root.OpenSubKey(PolicyKey);
                    // A multi-string value is joined with newlines, so a key can be split across
                    // lines and still verify. Other value types are ignored.
                    policy = key?.GetValue(PolicyValue) switch
                    {
                        string one => one,
                        string[] many => string.Join('\n', many),
                        _ => null,
                    };
                }
                catch (Exception e) when (e is System.Security.SecurityException
                    or UnauthorizedAccessException or IOException)
                {
                    // Cannot read the policy root: that entry is simply absent.
                }

                if (!string.IsNullOrWhiteSpace(policy))
                {
                    // The HKLM value is yielded before HKCU, so machine policy has priority when
                    // both hold valid keys.
                    yield return policy!;
                }
            }
        }

        // After the registry, the machine file is read before the user file, matching the order in
        // the comment above.
        foreach (var path in new[]
        {
            Path.Combine(_machineFolder, "license.key"),
            UserKeyPath,
        })
        {
            var text = ReadSmall(path);
            if (text is not null)
            {
                yield return text;
            }
        }
    }

    // The day the free trial started on this computer, from whichever of two independent
    // copies reads earlier. Deleting a folder is not how anyone earns a new trial: the record
    // is sealed against accidental damage, and the Registry is a second place it must
    // disappear from.
    internal DateOnly TrialStarted(DateOnly today)
    {
        // This can hold 0, 1 or 2 dates. A record that is missing or fails its seal is simply left
        // out.
        var seen = new List<DateOnly>();

        if (Unseal(ReadSmall(TrialPath)) is { } file)
        {
            seen.Add(file);
        }

        if (Unseal(ReadRegistryTrial()) is { } registry)
        {
            seen.Add(registry);
        }

        // Earlier of the two copies: the trial only moves on as days really pass, never backwards.
        var started = seen.Count > 0 ? seen.Min() : today;
        // Sealed dates are never rewritten with a future start. The stored record is kept so it
        // isn't moved forward.
        if (started > today)
        {
            // Only a changed clock puts the start in the future: count from today and leave
            // the record as it is.
            return today;
        }

        // Both copies are rewritten with the earliest date, so a deleted or damaged copy is
        // restored from the other.
        var sealed_ = SealDate(started);
        WriteTrialFile(sealed_);
        WriteRegistryTrial(sealed_);
        return started;
    }

    // --- trial record: "YYYY-MM-DD." + 16 hex of HMAC ---------------------------

    internal static string SealDate(DateOnly date)
    {
        // Invariant culture keeps the sealed text the same whatever the user's locale, or the tag
        // would stop matching.
        var text = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Only the first 16 hex characters, 64 bits, of the HMAC are kept in the record.
        var tag = Convert.ToHexStringLower(
            HMACSHA256.HashData(Seal, Encoding.UTF8.GetBytes(text)))[..16];
        return text + "." + tag;
    }

    internal static DateOnly? Unseal(string? sealedText)
    {
        if (string.IsNullOrWhiteSpace(sealedText))
        {
            return null;
        }

        // Trimmed so that a trailing newline added by hand editing doesn't break the tag
        // comparison.
        var text = sealedText.Trim();
        // The date contains no '.', so the first dot marks where the tag starts.
        var dot = text.IndexOf('.', StringComparison.Ordinal);
        if (dot < 0
            || !DateOnly.TryParseExact(text[..dot], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            return null;
        }

        // The tag must match, or the record was changed. The record is a speed bump rather
        // than a vault.
        return SealDate(date) == text ? date : null;
    }

    // The HMAC key of the trial record. The record is tamper-evident, not a vault.
    private static readonly byte[] Seal = "<trial-record-hmac-key>"u8.ToArray();

    private void WriteTrialFile(string sealedText)
    {
        try
        {
            Directory.CreateDirectory(_userFolder);
            File.WriteAllText(TrialPath, sealedText);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unwritable folder leaves the registry copy as the record.
        }
    }

    private string? ReadRegistryTrial()
    {
        if (!_useRegistry || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StateKey);
            return key?.GetValue(TrialValue) as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private void WriteRegistryTrial(string sealedText)
    {
        if (!_useRegistry || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(StateKey);
            key.SetValue(TrialValue, sealedText);
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // No write means the file copy (if writable) is the second witness: still a trial.
        }
    }

    // Anything bigger than any honest licence key is left unopened, so a mis-pointed path is
    // not read at every launch.
    private const long MaxKeyFileBytes = 16 * 1024;

    private static readonly string PolicyKey = @"SOFTWARE\Policies\NorroNix";
    private const string PolicyValue = "LicenseKey";
    private static readonly string StateKey = @"Software\NorroNix\Licensing";
    private const string TrialValue = "Trial";

    // Null when absent, unreadable or too large: all three mean the same thing, so a broken
    // file never takes the application down (the worst it does is let the trial speak).
    private static string? ReadSmall(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A zero-length file counts as absent, the same as a missing or oversized one.
            return info.Exists && info.Length > 0 && info.Length <= MaxKeyFileBytes
                ? File.ReadAllText(path)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
