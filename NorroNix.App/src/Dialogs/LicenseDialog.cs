using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.Licensing;

namespace NorroNix.App.Dialogs;

/// <summary>The "Add licence" dialog: paste the key (or open the key file) to
/// switch the app to Business mode. Pasting and install happen entirely on this
/// computer — nothing is sent anywhere. <see cref="ShowAsync"/> returns the
/// installed licence, or null if the applicant cancelled.</summary>
internal sealed class LicenseDialog : Dialog
{
    private readonly LicenseStore _store;
    private readonly TextBox _key;
    private readonly TextBlock _result;

    private LicenseDialog(LicenseStore store, LicenseStatus status) : base("NorroNix Business License", width: 620)
    {
        _store = store;
        _key = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 150,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 13,
            Watermark = "-----BEGIN NORRONIX LICENSE-----\n…\n-----END NORRONIX LICENSE-----",
        };
        _result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15 };

        // In Licensed mode (a Business License) the status is expected to carry a licence, hence
        // the null-forgiving operator.
        Body.Children.Add(Paragraph(status.Mode == LicenseMode.Licensed
            ? $"This copy is licensed to {status.License!.Describe()}. To change it, paste a new key below."
            : "Paste the licence key you received from TordaVex, or open the key file."));
        Avalonia.Automation.AutomationProperties.SetName(_key, "Licence key");
        Body.Children.Add(_key);

        var open = new Button { Content = "Open key file…", Classes = { "bar" }, Padding = new Thickness(14, 6) };
        open.Click += async (_, _) => await OpenFileAsync();
        Body.Children.Add(open);

        Avalonia.Automation.AutomationProperties.SetLiveSetting(_result, Avalonia.Automation.AutomationLiveSetting.Polite);
        Body.Children.Add(_result);

        Body.Children.Add(new TextBlock
        {
            Text = "The key is checked on this computer; nothing is sent anywhere. IT departments can install one key for every computer at once; support@norronix.example can explain how.",
            FontSize = 13,
            Classes = { "secondary" },
            TextWrapping = TextWrapping.Wrap,
        });

        AddButton("Add licence", primary: true, Add);
        AddButton("Cancel", primary: false, () => Close(null));

        Opened += (_, _) => _key.Focus();
    }

    /// <summary>Shows the dialog. Resolves to the newly installed licence, or null
    /// if the applicant cancelled.</summary>
    public static Task<BusinessLicense?> ShowAsync(Window owner, LicenseStore store, LicenseStatus status)
    {
        var dialog = new LicenseDialog(store, status);
        return dialog.ShowDialog<BusinessLicense?>(owner);
    }

    private void Add()
    {
        // A null text box is passed as an empty string. A null result means install failed, and
        // message says why.
        var license = _store.Install(_key.Text ?? "", out var message);
        if (license is null)
        {
            // The theme's DangerBrush is used when present, with dark red as the fallback.
            _result.Foreground = Application.Current?.TryFindResource("DangerBrush", out var d) == true && d is IBrush b
                ? b : Brushes.DarkRed;
            _result.Text = message;
            _key.Focus();
            return;
        }
        // Only a successful install closes the dialog, and it resolves to the installed licence.
        Close(license);
    }

    private async Task OpenFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Open the NorroNix licence key file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Licence key")
                {
                    Patterns = new[] { "*.key", "*.txt" }
                },
                Avalonia.Platform.Storage.FilePickerFileTypes.All,
            },
        });
        // The picker was cancelled, so the key box is left untouched.
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        // Storage items with no local path can't be read here and are ignored.
        if (path is null) return;
        try
        {
            var info = new System.IO.FileInfo(path);
            // A real key is a few KB; a larger file is certainly not one.
            var tooLarge = info.Length > 16L * 1024;
            _key.Text = tooLarge ? "" : await System.IO.File.ReadAllTextAsync(path);
            if (tooLarge)
                _result.Text = "That file is too large to be a licence key.";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _result.Text = "Couldn't read that file (" + ex.Message + ").";
        }
    }
}
