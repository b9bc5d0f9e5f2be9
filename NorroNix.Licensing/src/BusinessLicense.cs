using System.Text.Json.Serialization;

namespace NorroNix.Licensing;

/// <summary>
/// A Business Licence: who it is for and how many people it licenses.
///
/// Issued by the NorroNix vendor tool. Only the verified licence matters: the organisation a
/// computer is joined to decides whether someone needs one, and this says what they bought.
/// 
/// <param name="Id">The licence number, unique per issue.</param>
/// <param name="Licensee">The organisation the licence was issued to, exactly as written.</param>
/// <param name="Seats">How many people in the organisation may use NorroNix at their desk at once.</param>
/// <param name="Issued">The date the licence was issued.</param>
/// <param name="Expires">
/// The last day the licence is valid, or <see langword="null"/> for one that never expires. The
/// date is inclusive.
/// </param>
/// </summary>
public sealed record BusinessLicense(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("licensee")] string Licensee,
    [property: JsonPropertyName("seats")] int Seats,
    [property: JsonPropertyName("issued")] DateOnly Issued,
    [property: JsonPropertyName("expires")] DateOnly? Expires)
{
    /// <summary>How the licence reads back, for example in the Help / About dialog.</summary>
    public string Describe()
    {
        // Seats is at least 1 for any verified licence, so only the singular case needs special
        // wording.
        var users = Seats == 1 ? "1 user" : $"{Seats} users";
        // For example, Seats 25 reads back as "Licensee (25 users)".
        return $"{Licensee} ({users})";
    }
}
