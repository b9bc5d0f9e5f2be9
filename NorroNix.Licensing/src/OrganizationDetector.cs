using System.Runtime.InteropServices;

namespace NorroNix.Licensing;

/// <summary>
/// Working out which organization (if any) a machine belongs to, for advisory-mode licensing.
/// </summary>
/// <remarks>
/// <para>
/// This is advisory only. Its result is meant to be shown to people as informational text.
/// </para>
/// <para>
/// Detection is Windows-only and best-effort. Only a domain-joined or Entra-joined machine is
/// treated as belonging to an organization. Apart from the simulation variable, on non-Windows
/// platforms this always returns <see cref="OrganizationInfo.None"/>.
/// </para>
/// </remarks>
public static class OrganizationDetector
{
    /// <summary>
    /// Test seam: when set to a non-empty value, <see cref="Detect"/> returns a fixed
    /// <see cref="OrganizationKind.Domain"/> organization with this value as its name (trimmed),
    /// instead of touching the OS at all.
    /// </summary>
    public const string SimulateVariable = "NORRONIX_SIMULATE_ORGANIZATION";

    public static OrganizationInfo Detect()
    {
        string? simulated = Environment.GetEnvironmentVariable(SimulateVariable);
        // An empty value counts as unset, but a whitespace-only value still simulates a domain,
        // with an empty name after trimming.
        if (simulated != null && simulated.Length > 0)
            return new OrganizationInfo(OrganizationKind.Domain, simulated.Trim());

        if (!OperatingSystem.IsWindows())
            return OrganizationInfo.None;

        try
        {
            // Domain membership is checked first, so a machine that reports both a domain and an
            // Entra join is described by its domain name.
            return Domain() ?? EntraId() ?? OrganizationInfo.None;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            // P/Invoke binding issue on an exotic Windows; degrade to "no organization".
            return OrganizationInfo.None;
        }
    }

    /// <summary>
    /// Microsoft Entra-joined machine, via the documented
    /// <see href="https://learn.microsoft.com/en-us/azure/active-directory/devices/troubleshoot-device-dsregcmd">dsreg</see>
    /// API. Returns null when the machine is not Entra-joined, or when the query fails.
    /// </summary>
    private static OrganizationInfo? EntraId()
    {
        int hr = NetGetAadJoinInformation(null, out IntPtr joinInfo);
        if (hr != 0 || joinInfo == IntPtr.Zero)
            return null;

        try
        {
            var info = Marshal.PtrToStructure<DsregJoinInfo>(joinInfo);

            // Only a device join (Microsoft Entra ID) counts; other join types, such as a
            // workplace join, are not treated as organization membership.
            if (info.joinType != DsregDeviceJoin)
                return null;

            string? name = Marshal.PtrToStringUni(info.pszTenantDisplayName);
            // The tenant display name is preferred; the identity provider domain is only a
            // fallback, and both may be absent, leaving a null name.
            if (string.IsNullOrWhiteSpace(name))
                name = Marshal.PtrToStringUni(info.pszIdpDomain);

            return new OrganizationInfo(OrganizationKind.EntraId, name);
        }
        finally
        {
            // The join information is freed even when the join type is rejected; the null check
            // above keeps a zero pointer from reaching this call.
            NetFreeAadJoinInformation(joinInfo);
        }
    }

    /// <summary>
    /// Active Directory domain membership. Returns null when the machine is workgroup-joined or
    /// when the query fails.
    /// </summary>
    private static OrganizationInfo? Domain()
    {
        int hr = NetGetJoinInformation(null, out IntPtr nameBuffer, out int status);
        if (hr != 0)
            return null;

        try
        {
            // Any status other than domain membership, such as a workgroup or an unjoined machine,
            // yields null so that the Entra check runs next.
            return status == NetSetupDomainName
                ? new OrganizationInfo(OrganizationKind.Domain, Marshal.PtrToStringUni(nameBuffer))
                : null;
        }
        finally
        {
            // The buffer is freed for every successful call, including workgroup results, but only
            // when the call actually handed one back.
            if (nameBuffer != IntPtr.Zero)
                NetApiBufferFree(nameBuffer);
        }
    }

    // DSREG join type for a device joined to Microsoft Entra ID (DSREG_DEVICE_JOIN).
    private const int DsregDeviceJoin = 1;

    // NETSETUP_JOIN_STATUS.NetSetupDomainName: the computer is a domain member.
    private const int NetSetupDomainName = 3;

    // -- P/Invoke ---------------------------------------------------------

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr name, out int status);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetAadJoinInformation(string? tenantId, out IntPtr joinInfo);

    [DllImport("netapi32.dll")]
    private static extern void NetFreeAadJoinInformation(IntPtr joinInfo);

    /// <summary>
    /// Field order and types must match the native join structure exactly, because it is read by
    /// sequential layout; a field moved or dropped shifts every later pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DsregJoinInfo
    {
        public int joinType;
        public IntPtr pJoinCertificate;
        public IntPtr pszDeviceId;
        public IntPtr pszIdpDomain;
        public IntPtr pszTenantId;
        public IntPtr pszJoinUserEmail;
        public IntPtr pszTenantDisplayName;
        public IntPtr pszMdmEnrollmentUrl;
        public IntPtr pszMdmTermsOfUseUrl;
        public IntPtr pszMdmComplianceUrl;
        public IntPtr pszUserSettingSyncUrl;
        public IntPtr pUserInfo;
    }
}
