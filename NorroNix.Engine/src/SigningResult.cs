namespace NorroNix.Engine;

/// <summary>Outcome of signing with a certificate: the signed file, or why it couldn't be signed.</summary>
public sealed record SigningResult(bool Succeeded, byte[] SignedPdf, string Message)
{
    /// <summary>
    /// Message is empty on success; callers should test Succeeded, not Message.
    /// </summary>
    public static SigningResult Success(byte[] signedPdf)
        => new(true, signedPdf, "");

    /// <summary>
    /// A failure carries no bytes.
    /// </summary>
    public static SigningResult Failure(string message)
        => new(false, null!, message);
}
