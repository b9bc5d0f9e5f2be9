namespace NorroNix.Licensing;

/// <summary>
/// Where the application stands on licensing for this computer.
///
/// Business Licence covers the desktop application on one computer for one organisational
/// user. <see cref="CanChange"/> is what gates editing, saving, digital signatures and browser
/// certification in the UI: false only in Business read-only mode, where everything else keeps
/// working (welcome banner, Help / About).
///
/// <para>
/// <b>Business logic</b> NorroNix takes its licence into account: it either lets you
/// change a document or it does not.
/// </para>
/// </summary>
/// <param name="Organization">How this computer is joined, which decides what its user needs.</param>
/// <param name="License">The verified Business Licence, if any.</param>
/// <param name="DaysLeft">Days left in the trial or the grace period; otherwise 0.</param>
/// <param name="KeyProblem">Why a key that was found was refused, for support.</param>
public sealed record LicenseStatus(
    LicenseMode Mode,
    OrganizationInfo Organization,
    BusinessLicense? License,
    int DaysLeft,
    string? KeyProblem)
{
    /// <summary>The free trial length, in days, on a computer that is part of an organisation.</summary>
    public const int TrialDays = 30;

    /// <summary>
    /// How long an expired Business Licence keeps editing, saving and the like on, so a licence
    /// that lapses during renewal does not halt a close.
    /// </summary>
    public const int GraceDays = 14;

    /// <summary>Where "Buy a licence" sends someone: mail to support.</summary>
    public const string BuyUrl =
        "mailto:support@vendor.example?subject=NorroNix%20Business%20License";

    /// <summary>True when editing, saving, signing and certifying are available.</summary>
    public bool CanChange => Mode != LicenseMode.ReadOnly;

    /// <summary>True when the welcome banner should show.</summary>
    public bool ShowBanner => Mode is LicenseMode.Trial or LicenseMode.ReadOnly;

    /// <summary>
    /// True for a Business Licence that has run past its expiry date (grace or read-only),
    /// as opposed to an organisation that never had one.
    /// </summary>
    public bool Lapsed => License is not null && Mode is LicenseMode.Trial or LicenseMode.ReadOnly;

    /// <summary>
    /// The banner across the window in trial, grace and read-only modes.
    ///
    /// Empty in Personal and Licensed modes.
    /// </summary>
    public string Banner => Mode switch
    {
        LicenseMode.Trial when Lapsed =>
            $"Your NorroNix Business License for {License!.Licensee} expired on " +
            $"{License.Expires:MMMM d, yyyy}. " +
            $"Everything keeps working for {Days(DaysLeft)} while you renew.",
        LicenseMode.Trial =>
            $"This computer is managed by {Organization.Describe()}, so using NorroNix here needs " +
            $"a Business License. Your free business trial has {Days(DaysLeft)} left.",
        LicenseMode.ReadOnly when Lapsed =>
            "Your NorroNix Business License for " + License!.Licensee +
            " has expired. You can still open, read, search and print PDFs. To edit, fill in, " +
            "sign or save, renew the Business License.",
        LicenseMode.ReadOnly =>
            "Your free business trial has ended. This computer is managed by " +
            Organization.Describe() +
            ", so editing, filling in, signing and saving need a NorroNix Business License. " +
            "You can still open, read, search and print PDFs.",
        _ => "",
    };

    /// <summary>One line for the Help / About dialog.</summary>
    public string Summary => Mode switch
    {
        LicenseMode.Personal => "Free for personal use.",
        LicenseMode.Licensed => "Business License: " + License!.Describe() +
            (License.Expires is { } end ? $", valid until {end:MMMM d, yyyy}." : "."),
        _ => Banner,
    };

    /// <summary>Works out where the application stands, from facts gathered elsewhere.</summary>
    public static LicenseStatus Evaluate(
        OrganizationInfo organization, BusinessLicense? license, string? keyProblem,
        DateOnly today, DateOnly trialStarted)
    {
        // A verified licence decides the mode on its own, and the trial start is then ignored.
        if (license is not null)
        {
            // A null Expires never lapses. Because the expiry day is inclusive, today == expires
            // is still Licensed.
            if (license.Expires is not { } expires || today <= expires)
            {
                return new LicenseStatus(LicenseMode.Licensed, organization, license, 0, null);
            }

            // Grace matters for an organisation's licence. On a personal computer an expired
            // licence changes nothing, since personal use is free.
            if (!organization.IsOrganization)
            {
                // The mode is Personal, but the expiry note goes in KeyProblem so Help / About can
                // still explain it.
                return new LicenseStatus(LicenseMode.Personal, organization, license, 0,
                    $"Your Business License expired on {expires:MMMM d, yyyy}.");
            }

            // Grace counts from the expiry day. Expired March 1 and today March 5 gives 14 - 4 =
            // 10 days. Fourteen days after expiry gives 0, which is read-only.
            var left = GraceDays - (today.DayNumber - expires.DayNumber);
            return left > 0
                ? new LicenseStatus(LicenseMode.Trial, organization, license, left, null)
                : new LicenseStatus(LicenseMode.ReadOnly, organization, license, 0, null);
        }

        // keyProblem passes through in both branches below, so a refused key is still reported for
        // support.
        if (!organization.IsOrganization)
        {
            // Free for personal use: no banner, no key.
            return new LicenseStatus(LicenseMode.Personal, organization, null, 0, keyProblem);
        }

        // On the first day the trial shows all of its days; a start in the future adds none.
        var elapsed = Math.Max(0, today.DayNumber - trialStarted.DayNumber);
        // Trial started 10 days ago gives 20 left. On day 30 it reaches 0 and turns read-only.
        var daysLeft = TrialDays - elapsed;
        // DaysLeft is always positive in Trial mode. The banner relies on this and never says "0
        // days".
        return daysLeft > 0
            ? new LicenseStatus(LicenseMode.Trial, organization, null, daysLeft, keyProblem)
            : new LicenseStatus(LicenseMode.ReadOnly, organization, null, 0, keyProblem);
    }

    /// <summary>
    /// Pluralises day counts for the banner text.
    /// </summary>
    private static string Days(int days) => days == 1 ? "1 day" : $"{days} days";
}
