namespace NorroNix.Engine;

/// <summary>State of one signature.</summary>
/// <param name="Index">Zero-based signature index.</param>
/// <param name="SignerName">Common name on the certificate.</param>
/// <param name="SignedAt">Signing time, or <c>null</c> if unknown.</param>
/// <param name="Reason">Reason given for signing.</param>
/// <param name="State">Signature state.</param>
/// <param name="CertificateTrusted">Whether the signing certificate is trusted.</param>
/// <param name="Summary">One-line summary suitable for UI surfacing.</param>
public sealed record SignatureInfo(
    int Index,
    string SignerName,
    DateTimeOffset? SignedAt,
    string Reason,
    SignatureState State,
    bool CertificateTrusted,
    string Summary);
