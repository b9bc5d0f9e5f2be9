using System.Text.Json;

namespace NorroNix.App.Storage;

/// <summary>
/// The user's own contact details, filled into form fields they recognise. Stored protected
/// with this user's account key (<see cref="ProtectedStore"/>), so another account on the same
/// Windows install cannot read them, and kept OUT of the roaming profile: your own name and
/// address stay on this machine. Never leaves the device.
/// </summary>
internal sealed record MyDetails
{
    /// <summary>Whole name as one field, for forms that ask for one ("Your name").</summary>
    public string FullName { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public string Company { get; init; } = "";
    public string JobTitle { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Street { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public string Zip { get; init; } = "";
    public string Country { get; init; } = "";

    /// <summary>
    /// Counts every string property, so a new string field added to the record takes part in the
    /// emptiness check with no change here.
    /// </summary>
    public bool IsEmpty => GetType().GetProperties()
        .Where(p => p.PropertyType == typeof(string))
        .All(p => string.IsNullOrWhiteSpace((string?)p.GetValue(this)));

    /// <summary>
    /// The cap is 64 KiB on the stored blob; a larger file reads as nothing on file and a larger
    /// save is refused.
    /// </summary>
    private static ProtectedStore Store(string? folder) => new(
        Path.Combine(folder ?? ProtectedStore.Folder, "my-details.bin"), 64 << 10);

    /// <summary>What is on file, or an empty set on first use or if the store cannot be read.</summary>
    public static MyDetails Load(string? folder = null)
    {
        try
        {
            // A null here covers a missing, empty, oversized or undecryptable file, so all of them
            // load as a blank set.
            byte[]? data = Store(folder).Read();
            return data is null ? new MyDetails()
                : JsonSerializer.Deserialize<MyDetails>(data) ?? new MyDetails();
        }
        catch (JsonException) { return new MyDetails(); }
    }

    /// <summary>
    /// False when the serialised details exceed the cap, protection fails or the atomic write
    /// fails; the old file is then left as it was.
    /// </summary>
    public bool Save(string? folder = null) =>
        Store(folder).Write(JsonSerializer.SerializeToUtf8Bytes(this));
}
