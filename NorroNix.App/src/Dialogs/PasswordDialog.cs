using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace NorroNix.App.Dialogs;

/// <summary>
/// A password box, for when a document is protected and has no saved password. Typed once,
/// used to open the file, and never written to disk by NorroNix.
/// </summary>
internal sealed class PasswordDialog : Dialog
{
    private readonly TextBox _password;

    private PasswordDialog(string fileName, string title) : base(title, 480)
    {
        // The masked box shows bullets, so the typed text is never visible on screen.
        _password = new TextBox { PasswordChar = '•', FontSize = 18, Padding = new Avalonia.Thickness(10, 8) };

        Body.Children.Add(Paragraph($"Enter the password for {fileName}."));
        Body.Children.Add(_password);

        // Null from the text box becomes an empty string, so OK never looks like a cancel, which
        // is the only way to get null.
        AddButton("OK", primary: true, () => Close(_password.Text ?? ""));
        AddButton("Cancel", primary: false, () => Close());

        _password.KeyDown += (_, e) =>
        {
            // Enter does the same as OK so the user can type and confirm without the mouse.
            if (e.Key == Key.Enter)
            {
                Close(_password.Text ?? "");
            }
        };
        Opened += (_, _) => _password.Focus();
    }

    /// <summary>Null if the user cancels. The password typed, including an empty one, otherwise.</summary>
    public static Task<string?> AskAsync(Window owner, string fileName, string title = "Certificate password") =>
        new PasswordDialog(fileName, title).ShowDialog<string?>(owner);
}
