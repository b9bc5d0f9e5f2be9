using PDFiumCore;

namespace NorroNix.Engine;

/// <summary>
/// The outcome of opening a PDF: either a usable document or a reason why not,
/// already phrased in plain language.
/// </summary>
public sealed class OpenResult
{
    /// <summary>
    /// Private so that only Success and Failure build results, keeping status, document and message
    /// in step.
    /// </summary>
    private OpenResult(OpenStatus status, PdfDocument document, string message)
    {
        Status = status;
        Document = document;
        Message = message;
    }

    public OpenStatus Status { get; }

    /// <summary>
    /// The opened document. <c>null</c> unless <see cref="Status"/> is
    /// <see cref="OpenStatus.Opened"/>.
    /// </summary>
    public PdfDocument Document { get; }

    /// <summary>
    /// A sentence a reader can act on. Empty when the document opened.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Also checks the document, because Success passes on whatever it is given, null included.
    /// </summary>
    public bool Succeeded => Status == OpenStatus.Opened && Document is not null;

    internal static OpenResult Success(PdfDocument document) =>
        new(OpenStatus.Opened, document, "");

    /// <summary>
    /// A failure never carries a document.
    /// </summary>
    internal static OpenResult Failure(OpenStatus status) =>
        new(status, null, MessageFor(status));

    /// <summary>
    /// Any status without a sentence here, Opened among them, gets an empty message.
    /// </summary>
    private static string MessageFor(OpenStatus status) => status switch
    {
        OpenStatus.FileNotFound =>
            "That file couldn't be found. It may have been moved, renamed or deleted.",
        OpenStatus.NeedsPassword =>
            "This PDF is password-protected. Enter the password to open it.",
        OpenStatus.WrongPassword =>
            "That password isn't right. Check it and try again.",
        OpenStatus.NotAPdfOrDamaged =>
            "This file isn't a PDF, or it's too damaged to open.",
        OpenStatus.UnsupportedSecurity =>
            "This PDF uses a kind of protection NorroNix can't open yet.",
        OpenStatus.TooLarge =>
            "This file is too large for NorroNix to open.",
        OpenStatus.CouldNotRead =>
            "NorroNix couldn't read this file. It may be open in another program, "
            + "or you may not have permission to read it.",
        _ => "",
    };
}
