/*
 * Lets the user pick a signing certificate and closes with a CertificateChoice. The certificate
 * comes either from the current user's personal store, filtered to ones that are valid now, hold a
 * private key and allow signing, or from a PKCS#12 file unlocked through PasswordDialog. The list
 * shows description strings built in the same order as _certificates, so the selected index maps
 * straight back to a certificate. Both paths end in Finish, which attaches the reason and location
 * with blanks turned into null. Problems appear in one inline text block, and the window stays
 * open.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using X509Certificates = System.Security.Cryptography.X509Certificates;

namespace NorroNix.App.Dialogs;

/// <summary>
/// What the user chose to sign with, and the words they gave (possibly blank).
/// </summary>
internal sealed record CertificateChoice(X509Certificate2? Certificate, string? Reason, string? Location);

/// <summary>
/// Signs with a certificate: either one already installed on this computer, or a certificate
/// file (.pfx/.p12) asked for in plain words: "certificate file" and "certificate password".
/// </summary>
internal sealed class CertificateDialog : Dialog
{
    private readonly ListBox _list;
    private readonly TextBox _reason, _location;
    private readonly TextBlock _problem;
    /// <summary>
    /// Parallel to the list items: row i of the ListBox is _certificates[i].
    /// </summary>
    private readonly List<X509Certificate2> _certificates;

    public CertificateDialog() : base("Sign with a certificate", 640)
    {
        _list = new ListBox { MaxHeight = 260, FontSize = 15 };
        _reason = new TextBox { FontSize = 16, Padding = new Thickness(10, 8), Watermark = "e.g. I approve this document" };
        _location = new TextBox { FontSize = 16, Padding = new Thickness(10, 8), Watermark = "e.g. Houston, Texas" };
        _problem = new TextBlock { Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#a8232b")), TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        // The store is read once, when the dialog is built; certificates installed later appear
        // only in a new dialog.
        _certificates = InstalledSigningCertificates();

        Body.Children.Add(Paragraph("A certificate signature proves who signed and shows if anything changes afterwards. "
            + "Choose the certificate to sign with."));

        // With no certificates the list is never shown. Next then always reports a problem,
        // because the count check fails, so the file button is the only way forward.
        if (_certificates.Count == 0)
        {
            Body.Children.Add(Paragraph("No signing certificates were found on this computer. If you have a "
                + "certificate file (.pfx or .p12), choose it below."));
        }
        else
        {
            _list.ItemsSource = _certificates.Select(Describe).ToList();
            // The first entry is preselected so Next works without a click.
            _list.SelectedIndex = 0;
            Body.Children.Add(_list);
        }

        var pick = new Button
        {
            Content = "Use a certificate file (.pfx)…",
            Classes = { "bar" },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        pick.Click += async (_, _) => await ChooseFileAsync();
        Body.Children.Add(pick);

        Body.Children.Add(Dialog.Labelled("Reason (optional)", _reason));
        Body.Children.Add(Dialog.Labelled("Location (optional)", _location));
        Body.Children.Add(_problem);

        AddButton("Next: choose where it goes", primary: true, () =>
        {
            // This covers both no selection (-1) and an empty list, where every index is out of
            // range.
            if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _certificates.Count)
            {
                ShowProblem("Choose a certificate first, or use a certificate file.");
                return;
            }
            Finish(_certificates[_list.SelectedIndex]);
        });
        AddButton("Cancel", primary: false, () => Close());
    }

    private void Finish(X509Certificate2 certificate) =>
        Close(new CertificateChoice(certificate, Blank(_reason.Text), Blank(_location.Text)));

    /// <summary>
    /// "  Houston " becomes "Houston"; an empty or all-space entry becomes null.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Each message replaces the previous one. Nothing hides the block again once it is shown.
    /// </summary>
    private void ShowProblem(string message)
    {
        _problem.Text = message;
        _problem.IsVisible = true;
    }

    /// <summary>Open a certificate file and ask its password, both in plain words.</summary>
    private async Task ChooseFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose your certificate file",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Certificate files") { Patterns = ["*.pfx", "*.p12"] }],
        });
        // A cancelled picker gives zero files. A file without a local path also returns quietly,
        // with no message.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
        {
            return;
        }

        // Null means the password prompt was cancelled. An empty password is still tried as a real
        // one.
        var password = await PasswordDialog.AskAsync(this, Path.GetFileName(path), "Certificate password");
        if (password is null)
        {
            return;
        }
        try
        {
            // EphemeralKeySet keeps the private key in memory only, not in a persisted key store.
            var certificate = X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                path, password, X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
            // Such a file loads without error but cannot sign, so it is turned away here and never
            // reaches Finish.
            if (!certificate.HasPrivateKey)
            {
                ShowProblem("That file has a certificate but no private key, so it can't sign.");
                return;
            }
            Finish(certificate);
        }
        catch (CryptographicException)
        {
            // A wrong password and a malformed file both raise CryptographicException, so one
            // message covers both.
            ShowProblem("That password isn't right, or the file isn't a certificate NorroNix can use.");
        }
        catch (IOException)
        {
            ShowProblem("That file couldn't be read.");
        }
    }

    private static string Describe(X509Certificate2 certificate)
    {
        // false selects the subject's name and true the issuer's. The date uses the current
        // culture's short format.
        var name = certificate.GetNameInfo(X509Certificates.X509NameType.SimpleName, false);
        var issuer = certificate.GetNameInfo(X509Certificates.X509NameType.SimpleName, true);
        return $"{name}  ·  issued by {issuer}  ·  valid until {certificate.NotAfter:d}";
    }

    /// <summary>Certificates installed in the user's own store that can sign documents.</summary>
    private static List<X509Certificate2> InstalledSigningCertificates()
    {
        try
        {
            using var store = new X509Certificates.X509Store(X509Certificates.StoreName.My,
                X509Certificates.StoreLocation.CurrentUser);
            // If opening or reading the store fails with CryptographicException, the catch returns
            // an empty list and the dialog falls back to the file path.
            store.Open(X509Certificates.OpenFlags.OpenExistingOnly);
            // Validity is checked against local time. For example, a certificate whose NotAfter
            // was yesterday is dropped.
            var now = DateTime.Now;
            return store.Certificates.Where(c =>
                    c.HasPrivateKey && c.NotBefore <= now && c.NotAfter >= now && CanSign(c))
                .OrderBy(c => c.GetNameInfo(X509Certificates.X509NameType.SimpleName, false),
                    StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (CryptographicException)
        {
            return [];
        }
    }

    /// <summary>
    /// Can this certificate make a signature in Acrobat? Acrobat's own rules: digital signature
    /// key usage, and extended key usages for signing if any are listed, not extensions that
    /// sit on some other kind of certificate.
    /// </summary>
    private static bool CanSign(X509Certificate2 certificate)
    {
        // If a key-usage extension is present, it must include digital signature or
        // non-repudiation. For example, a key-encipherment-only certificate fails this test.
        var keyUsage = certificate.Extensions.OfType<X509Certificates.X509KeyUsageExtension>().FirstOrDefault();
        if (keyUsage is not null
            && (keyUsage.KeyUsages & (X509Certificates.X509KeyUsageFlags.DigitalSignature
                | X509Certificates.X509KeyUsageFlags.NonRepudiation)) == 0)
        {
            return false;
        }

        var extendedKeyUsage = certificate.Extensions.OfType<X509Certificates.X509EnhancedKeyUsageExtension>().FirstOrDefault();
        var purposes = extendedKeyUsage?.EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value!).ToList();
        if (purposes is null or { Count: 0 })
        {
            return true;                 // No extension: any key usage allowed.
        }
        // One listed purpose matching this set is enough. A certificate whose purposes all fall
        // outside it is rejected.
        string[] documentSigning = ["1.3.6.1.4.1.311.10.3.12", "1.3.6.1.5.5.7.3.4", "1.3.6.1.5.5.7.3.36",
            "1.2.840.113583.1.1.5", "2.5.29.37.0"];
        return purposes.Any(p => documentSigning.Contains(p));
    }
}
