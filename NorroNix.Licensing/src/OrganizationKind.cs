namespace NorroNix.Licensing;

/// <summary>
/// How the machine is tied to an organization, if at all.
/// </summary>
public enum OrganizationKind
{
    /// <summary>No organization was detected.</summary>
    None = 0,

    /// <summary>The machine is a member of an Active Directory domain.</summary>
    Domain = 1,

    /// <summary>The machine is joined to Microsoft Entra ID.</summary>
    EntraId = 2
}
