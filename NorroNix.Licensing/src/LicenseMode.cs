namespace NorroNix.Licensing;

/// <summary>
/// How NorroNix treats the current machine.
/// </summary>
public enum LicenseMode
{
    /// <summary>
    /// No valid signed licence for this machine: a free, non-commercial personal licence.
    /// </summary>
    Personal = 0,

    /// <summary>A valid, non-expired licence bound to this machine, granting its permissions.</summary>
    Licensed = 1,

    /// <summary>The personal trial is running.</summary>
    Trial = 2,

    /// <summary>Reserved for a future hard stop.</summary>
    ReadOnly = 3
}
