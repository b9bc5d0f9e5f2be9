using Avalonia.Controls;
using Avalonia.Interactivity;
using NorroNix.App.Dialogs;
using NorroNix.Engine;
using NorroNix.Licensing;

namespace NorroNix.App;

// Business licensing: who this copy is licensed to, when the notice shows, and what an expired or
// missing licence withholds. Reading, searching and printing always work; changes need a licence.
public partial class MainWindow
{
    // What one run of NorroNix is entitled to; re-read when something that decides it changes.
    internal LicenseStatus License => _license;

    private void InitializeLicensing()
    {
        RefreshLicense();
        LicenseEnterButton.Click += async (_, _) => await EnterLicenseAsync();
        LicenseBuyButton.Click += (_, _) => OpenBuyPage();
        LicenseHideButton.Click += (_, _) =>
        {
            _bannerHidden = true;
            ShowLicenseBanner();
        };
    }

    // Ask the store again; called at once whenever something that decides the answer changes.
    private void RefreshLicense()
    {
        // The earlier answer is kept so the panel is rebuilt only when the right to change flips.
        var before = _license.CanChange;
        // Whether the computer belongs to an organisation is part of the answer, and the current
        // time decides expiry.
        _license = _licenseStore.Status(OrganizationDetector.Detect(), DateTimeOffset.Now);
        ShowLicenseBanner();
        if (before != _license.CanChange && _document is not null)
        {
            BuildFillSignPanel();
        }
    }

    // The notice across the top. Once dismissed it stays hidden until a change is refused; without
    // a licence it can't be dismissed.
    private void ShowLicenseBanner()
    {
        // Without a licence the banner shows even after it was dismissed. The dismissal only
        // counts while changes are allowed.
        LicenseBanner.IsVisible = _license.ShowBanner && (!_bannerHidden || !_license.CanChange);
        LicenseBannerText.Text = _license.Banner;
        LicenseHideButton.IsVisible = _license.CanChange;
    }

    // Whether changing the document is allowed right now.
    // Nothing is lost for refusing: open and read-only stay available.
    private bool LicenseAllowsChanges(string action)
    {
        if (_license.CanChange)
        {
            return true;
        }
        // A refused change brings a dismissed banner back, so the reason is on screen.
        _bannerHidden = false;
        ShowLicenseBanner();
        StatusText.Text = "To " + action + ", this computer needs a NorroNix Business License. Reading, searching and printing still work.";
        return false;
    }

    // Checks the licence before a change; when it's missing, offers to enter a key or get one.
    private async Task<bool> LicenseAllowsChangesAsync(string action)
    {
        if (LicenseAllowsChanges(action))
        {
            return true;
        }
        var choice = await Dialog.AskAsync(
            this,
            "NorroNix Business License needed",
            _license.Banner,
            "Enter licence key",
            "Get a Business License",
            "Not now");
        if (choice == "Enter licence key")
        {
            await EnterLicenseAsync();
            // The dialog may have been closed without a valid key, so the refreshed status
            // decides, not the dialog.
            return _license.CanChange;
        }
        if (choice == "Get a Business License")
        {
            OpenBuyPage();
        }
        return false;
    }

    // Type a key, check it against the installation, remember it.
    internal async Task EnterLicenseAsync()
    {
        var issued = await LicenseDialog.ShowAsync(this, _licenseStore, _license);
        if (issued is null)
        {
            return;
        }
        RefreshLicense();
        StatusText.Text = "Thank you. NorroNix is licensed to " + issued.Describe() + ".";
    }

    // Open a mail window to order a key.
    private void OpenBuyPage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@docvendor.example?subject=NorroNix%20Business%20License")
            {
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // With no mail program registered, the shell can't open a mailto link; the address
            // goes in the status bar instead.
            StatusText.Text = "To get a Business License, email support@docvendor.example.";
        }
    }
}
