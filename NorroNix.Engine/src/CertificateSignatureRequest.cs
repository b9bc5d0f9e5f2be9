using System.Security.Cryptography.X509Certificates;

namespace NorroNix.Engine;

/// <summary>What to sign with a certificate, and where the signature goes.</summary>
/// <param name="PageIndex">The zero-based page the signature is drawn on.</param>
/// <param name="Box">Where on that page, in fractions of the page as shown.</param>
/// <param name="Certificate">The signer's certificate; it must carry its private key.</param>
/// <param name="Reason">Why it is signed, written into the signature; optional.</param>
/// <param name="Location">Where it is signed, written into the signature; optional.</param>
public sealed record CertificateSignatureRequest(
    int PageIndex,
    PageRect Box,
    X509Certificate2 Certificate,
    string? Reason,
    string? Location);
