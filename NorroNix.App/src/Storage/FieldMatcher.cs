using System.Globalization;
using NorroNix.Engine;

namespace NorroNix.App.Storage;

/// <summary>
/// Decides which of the user's details a form field is asking for, from the field's own
/// name and label. Keyword matching, no model and no network: "zipcode" → your postcode,
/// "tel" → your telephone, "first_name" → your first name. Deliberately cautious — read-only
/// and password fields never match. When nothing matches, the field is simply not handled.
/// </summary>
internal static class FieldMatcher
{
    /// <summary>
    /// The suggested value for this field, or null when it is not one we fill in — a
    /// field that already has content is never overwritten.
    /// </summary>
    public static string? ValueFor(FormField field, MyDetails me, DateTime today)
    {
        // A field that already holds anything other than whitespace is left alone, and so is any
        // non-text, read-only or password field.
        if (field.Kind != FormFieldKind.Text || field.IsReadOnly || field.IsPassword
            || !string.IsNullOrWhiteSpace(field.Value))
            return null;
        var words = Words(field.Name + " " + field.Label);
        bool Any(params string[] any) => any.Any(words.Contains);

        // Order matters: the first keyword group that matches wins, so "email address" fills the
        // email and not the street, and "company name" fills the company, not the full name.
        if (Any("email", "mail")) return Taken(me.Email);
        if (Any("phone", "telephone", "tel", "mobile", "cell")) return Taken(me.Phone);
        if (Any("zip", "zipcode", "postal", "postcode")) return Taken(me.Zip);
        if (Any("city", "town")) return Taken(me.City);
        // "statement" only blocks here because a word can be added as a whole joined term; a plain
        // "state" token still matches.
        if (Any("state", "province") && !Any("statement")) return Taken(me.State);
        if (Any("country")) return Taken(me.Country);
        if (Any("company", "business", "organization", "organisation", "employer", "firm"))
            return Taken(me.Company);
        if (Any("address", "street", "addr")) return Taken(me.Street);
        // "title" alone means job title, but "name title" is left to the name checks below.
        if (Any("jobtitle", "position") || (Any("title") && !Any("name")))
            return Taken(me.JobTitle);
        // Dates with a specific meaning such as birth or expiry are not given today's date; the
        // format follows the current culture.
        if (Any("date") && !Any("birth", "dob", "expiry", "expiration", "expires", "start", "end"))
            return today.ToString("d", CultureInfo.CurrentCulture);
        if (Any("first", "fname", "given", "forename")) return Taken(FirstOf(me));
        if (Any("last", "lname", "surname", "family")) return Taken(LastOf(me));
        // Names belonging to someone else, or to an account or file, are not filled with the
        // user's own name.
        if (Any("name", "fullname", "signer", "applicant")
            && !Any("user", "username", "file", "account", "pet", "child", "spouse",
                "emergency", "contact", "beneficiary", "witness"))
            return Taken(FullOf(me));
        return null;
    }

    private static string FullOf(MyDetails me) => string.IsNullOrWhiteSpace(me.FullName)
        ? $"{me.FirstName} {me.LastName}".Trim() : me.FullName;

    /// <summary>
    /// With no first name stored, the first word of the full name is used; an all-blank name gives
    /// "", which Taken turns into null.
    /// </summary>
    private static string FirstOf(MyDetails me) => string.IsNullOrWhiteSpace(me.FirstName)
        ? FullOf(me).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""
        : me.FirstName;

    /// <summary>
    /// Skip(1) keeps a one-word name from being used as both first and last name: "Ann" gives ""
    /// here.
    /// </summary>
    private static string LastOf(MyDetails me) => string.IsNullOrWhiteSpace(me.LastName)
        ? FullOf(me).Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).LastOrDefault() ?? ""
        : me.LastName;

    // Lower-cased word tokens of the name + label, split on case and punctuation, so
    // "tel_num" → tel, num; "FirstName" → first, name; "e-mail" → e, mail, and the joined
    // form too, so "zip code" still matches "zipcode".
    internal static HashSet<string> Words(string text)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            bool boundary = !char.IsLetterOrDigit(c)
                || (char.IsUpper(c) && i > 0 && char.IsLower(text[i - 1]));
            if (boundary && current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
            if (char.IsLetterOrDigit(c)) current.Append(char.ToLowerInvariant(c));
        }
        if (current.Length > 0) words.Add(current.ToString());
        // The whole thing as one term too, in reading order — so "Cell Phone" also yields "cellphone".
        words.Add(string.Concat(words.OrderBy(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase))));
        return words;
    }

    internal static string? Taken(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
