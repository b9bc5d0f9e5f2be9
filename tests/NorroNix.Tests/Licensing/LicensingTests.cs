/*
 * Tests how LicenseStore, LicenseKey and LicenseStatus choose between personal, trial, licensed
 * and read-only modes, using scratch folders and a P-256 signing key made for each test. Store
 * builds a store over the user and machine subfolders that trusts a given public key. Key signs a
 * five-seat licence for the test organisation with it. Building a new store over the same folders
 * acts as a later run, so trial records and installed keys written by one store are read by the
 * next. Times count from the fixed Day0, so day counts are exact.
 */
using System.Security.Cryptography;
using NorroNix.Licensing;

namespace NorroNix.Tests.Licensing;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("norronix-lic").FullName;
    private readonly ECDsa _vendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly OrganizationInfo Acme = new(OrganizationKind.Domain, "ACME");
    private static readonly DateTimeOffset Day0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public void Dispose()
    {
        _vendor.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The trusted key is passed as Base64 SubjectPublicKeyInfo and defaults to the test's own
    /// signing key.
    /// </summary>
    private LicenseStore Store(ECDsa? trusted = null) => new(
        Path.Combine(_root, "user"), Path.Combine(_root, "machine"), false,
        Convert.ToBase64String((trusted ?? _vendor).ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Licence id L-1, the test organisation, 5 seats, a start of 2026-01-01 and an optional last
    /// day; the signer defaults to the same key.
    /// </summary>
    private string Key(DateOnly? expires, ECDsa? signer = null) => LicenseKey.Issue(
        new BusinessLicense("L-1", "ACME", 5, new DateOnly(2026, 1, 1), expires), signer ?? _vendor);

    [Fact]
    public void PersonalComputerIsFreeWithoutBanner()
    {
        // With no organisation detected no trial starts and use is free.
        var status = Store().Status(OrganizationInfo.None, Day0);

        Assert.Equal(LicenseMode.Personal, status.Mode);
        Assert.False(status.ShowBanner);
        Assert.True(status.CanChange);
        Assert.Equal("Free for personal use.", status.Summary);
    }

    [Fact]
    public void OrganizationTrialIsKeptAcrossRunsThenTurnsReadOnly()
    {
        var first = Store().Status(Acme, Day0);
        Assert.Equal(LicenseMode.Trial, first.Mode);
        // The trial lasts 30 days, counted from the first status call.
        Assert.Equal(30, first.DaysLeft);
        Assert.Contains("ACME", first.Banner);

        // A new store over the same folders is a later run: the trial start stays where it was.
        var later = Store().Status(Acme, Day0.AddDays(10));
        // Ten days later 20 days remain, because the start day was read back from the folders.
        Assert.Equal(20, later.DaysLeft);
        Assert.True(later.CanChange);

        // Day 31 is past the 30 days, so changes are blocked and the banner shows.
        var over = Store().Status(Acme, Day0.AddDays(31));
        Assert.Equal(LicenseMode.ReadOnly, over.Mode);
        Assert.False(over.CanChange);
        Assert.True(over.ShowBanner);
    }

    [Fact]
    public void InstalledKeyLicensesUntilExpiryThenGivesGrace()
    {
        var store = Store();
        // Install returns non-null on success and leaves problem null.
        Assert.NotNull(store.Install(Key(new DateOnly(2026, 6, 30)), out var problem));
        Assert.Null(problem);

        // A fresh store finds the key the earlier store installed.
        var licensed = Store().Status(Acme, Day0);
        Assert.Equal(LicenseMode.Licensed, licensed.Mode);
        Assert.False(licensed.ShowBanner);
        Assert.Contains("ACME (5 users)", licensed.Summary);

        // Five days past the 30 June expiry the licence is lapsed and falls back to a trial with
        // GraceDays − 5 days left.
        var grace = Store().Status(Acme, new DateTimeOffset(2026, 7, 5, 12, 0, 0, TimeSpan.Zero));
        Assert.Equal(LicenseMode.Trial, grace.Mode);
        Assert.True(grace.Lapsed);
        Assert.Equal(LicenseStatus.GraceDays - 5, grace.DaysLeft);

        // Twenty days past expiry the grace is over and the mode is read-only.
        var ended = Store().Status(Acme, new DateTimeOffset(2026, 7, 20, 12, 0, 0, TimeSpan.Zero));
        Assert.Equal(LicenseMode.ReadOnly, ended.Mode);
    }

    [Fact]
    public void RefusedKeysLeaveTheTrialAndSayWhy()
    {
        var store = Store();
        var good = Key(null);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var lines = good.Split('\n');
        // Keeps the first line, overwrites the first two characters of the second line with "!!"
        // and keeps the rest.
        var damaged = string.Join('\n', lines[0], "!!" + lines[1][2..], string.Join('\n', lines[2..]));

        // Without the markers, the message asks for everything from BEGIN to END.
        Assert.Null(store.Install("just some text", out var noMarkers));
        Assert.Contains("Copy everything from BEGIN to END", noMarkers);
        Assert.Null(store.Install(damaged, out var broken));
        Assert.Contains("damaged", broken);
        // A well-formed key signed by another key is refused as not issued.
        Assert.Null(store.Install(Key(null, stranger), out var foreign));
        Assert.Contains("wasn't issued", foreign);
        // No refused key is written to the user folder.
        Assert.False(File.Exists(store.UserKeyPath));

        // A refused key found in the machine folder is reported while the trial goes on.
        Directory.CreateDirectory(Path.Combine(_root, "machine"));
        // license.key in the machine folder is read by Status, even though Install never wrote it
        // there.
        File.WriteAllText(Path.Combine(_root, "machine", "license.key"), Key(null, stranger));
        var status = store.Status(Acme, Day0);
        Assert.Equal(LicenseMode.Trial, status.Mode);
        Assert.Contains("wasn't issued", status.KeyProblem);
    }

    [Fact]
    public void KeyParsingRules()
    {
        var key = Key(new DateOnly(2027, 1, 1));
        var trusted = Convert.ToBase64String(_vendor.ExportSubjectPublicKeyInfo());

        // Whitespace scattered by mail clients and text around the markers are fine.
        var wrapped = "Dear customer,\r\n" + key.Replace("\n", "\r\n  ") + "\nRegards";
        // Verify with a trusted key returns the licence, here with id L-1, or null.
        Assert.Equal("L-1", LicenseKey.Verify(wrapped, trusted, out _)?.Id);

        // The product's own key refuses a key signed by anyone else.
        Assert.Null(LicenseKey.Verify(key, out var shipped));
        // The refusal still comes with a message.
        Assert.NotNull(shipped);

        // End before Begin, an oversized paste, and a body without its signature are refused.
        Assert.Null(LicenseKey.Verify(LicenseKey.End + LicenseKey.Begin, trusted, out var reversed));
        Assert.Contains("BEGIN to END", reversed);
        // Nine thousand characters are refused with the general message, not a damage message.
        Assert.Null(LicenseKey.Verify(new string('A', 9000), trusted, out var huge));
        Assert.Equal("That isn't a NorroNix licence key.", huge);
        // Joins the lines between the markers, dropping the first line and the last two.
        var body = string.Concat(key.Split('\n')[1..^2]);
        // Cuts the body at its first dot and keeps only what comes before it, which leaves the
        // signature out.
        var unsigned = LicenseKey.Begin + "\n" + body[..body.IndexOf('.')] + "\n" + LicenseKey.End;
        Assert.Null(LicenseKey.Verify(unsigned, trusted, out var noSignature));
        Assert.Contains("damaged", noSignature);

        // A signed licence that breaks the model (no seats) is refused rather than trusted.
        var noSeats = LicenseKey.Issue(new BusinessLicense("L-2", "ACME", 0, new DateOnly(2026, 1, 1), null), _vendor);
        Assert.Null(LicenseKey.Verify(noSeats, trusted, out var unreadable));
        // Refused as unreadable, not as a bad signature.
        Assert.Contains("couldn't be read", unreadable);
    }

    [Fact]
    public void ExpiredKeyOnPersonalComputerStaysPersonal()
    {
        var license = new BusinessLicense("L-1", "ACME", 1, new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31));
        // Evaluate runs without a store: it takes the organisation, the licence, a null and two
        // dates, the first of which is the current day.
        var status = LicenseStatus.Evaluate(OrganizationInfo.None, license, null,
            new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 1));

        // One day past expiry on a computer with no organisation the mode stays personal, and the
        // expiry is reported in KeyProblem.
        Assert.Equal(LicenseMode.Personal, status.Mode);
        Assert.Contains("expired", status.KeyProblem);
        // The expiry day itself is still licensed.
        Assert.Equal(LicenseMode.Licensed, LicenseStatus.Evaluate(Acme, license, null,
            new DateOnly(2025, 12, 31), new DateOnly(2025, 1, 1)).Mode);
    }

    [Fact]
    public void DamagedTrialRecordIsRestoredFromNothingButNeverMovedForward()
    {
        var store = Store();
        // The first status call writes trial.dat in the user folder with the start day 2026-03-01
        // in it.
        store.Status(Acme, Day0);
        var record = Path.Combine(_root, "user", "trial.dat");
        // Moving the date to 2026-03-20 by hand breaks the record's seal.
        File.WriteAllText(record, File.ReadAllText(record).Replace("2026-03-01", "2026-03-20"));

        // A record whose seal no longer matches is ignored, so the trial counts from today.
        Assert.Equal(30, Store().Status(Acme, Day0.AddDays(25)).DaysLeft);
        // A clock set back before the record's day counts from today and keeps the record.
        Assert.Equal(30, Store().Status(Acme, Day0.AddDays(-5)).DaysLeft);
        Assert.Contains("2026-03-26", File.ReadAllText(record));
    }
}

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, and this test changes a
/// process-wide variable.
/// </summary>
[Collection("Environment")]
public sealed class OrganizationDetectorTests
{
    [Fact]
    public void SimulationVariableDecidesOffWindows()
    {
        // The earlier value is kept and restored in finally, so later tests see the environment
        // unchanged.
        var before = Environment.GetEnvironmentVariable(OrganizationDetector.SimulateVariable);
        try
        {
            // Surrounding spaces are trimmed, and the rest is taken as a Domain organisation's
            // name.
            Environment.SetEnvironmentVariable(OrganizationDetector.SimulateVariable, "  Contoso Ltd ");
            Assert.Equal(new OrganizationInfo(OrganizationKind.Domain, "Contoso Ltd"), OrganizationDetector.Detect());

            Environment.SetEnvironmentVariable(OrganizationDetector.SimulateVariable, "   ");
            // A blank value still counts as an organisation and is described in general words.
            var blank = OrganizationDetector.Detect();
            Assert.True(blank.IsOrganization);
            Assert.Equal("your organization", blank.Describe());

            Environment.SetEnvironmentVariable(OrganizationDetector.SimulateVariable, null);
            // With the variable unset there is no organisation.
            Assert.Equal(OrganizationInfo.None, OrganizationDetector.Detect());
        }
        finally
        {
            Environment.SetEnvironmentVariable(OrganizationDetector.SimulateVariable, before);
        }
    }
}
