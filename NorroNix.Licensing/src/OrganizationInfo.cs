namespace NorroNix.Licensing;

/// <summary>
/// What we think we know about the machine's organization, based on how it is joined.
/// </summary>
public sealed record OrganizationInfo(OrganizationKind Kind, string? Name)
{
    /// <summary>No detectable organization: a personal, non-domain-joined machine.</summary>
    public static readonly OrganizationInfo None = new(OrganizationKind.None, null);

    /// <summary>True when the machine belongs to some organization at all.</summary>
    public bool IsOrganization => Kind != OrganizationKind.None;

    /// <summary>
    /// The name to show in messages. Falls back to a generic phrase when no name is available,
    /// so users always get something readable.
    /// </summary>
    public string Describe()
    {
        // A null, empty or whitespace-only name falls through to the generic phrase, so callers
        // never receive blank text.
        if (!string.IsNullOrWhiteSpace(Name))
            return Name!;

        // An organization detected without a name, such as a tenant that reports none, is
        // described this way too.
        return "your organization";
    }
}
