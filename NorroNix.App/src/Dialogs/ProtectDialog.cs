/*
 * Builds a modal Avalonia dialog that asks for a password twice, rates its strength and reports a
 * mismatch, and hands back the password from AskAsync, or null on cancel. Update runs once in the
 * constructor and again on every keystroke in either box. It re-checks Problem to enable the save
 * button and refresh the two status lines. Strength is a static score that weights length most.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorroNix.App.Dialogs;

// A small dialog that asks for a password and says how strong it is. Nothing fancy: one box, a
// box to type it again, a tick that shows both, and a tip so the person isn't locked out later.
// The strength check is deliberately plain, because a stronger-looking password isn't what
// protects the file. The length is.
internal sealed class ProtectDialog : Dialog
{
    private readonly TextBox _password, _again;
    private readonly CheckBox _show;
    private readonly TextBlock _strength, _match;
    private readonly Button _protect;

    private ProtectDialog(string fileName) : base("Protect with a password", 560)
    {
        _password = Box("Password");
        _again = Box("Type it again");
        _show = new CheckBox { Content = "Show the password", FontSize = 15 };
        _strength = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap };
        _match = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#a8232b")) };

        Body.Children.Add(Paragraph("NorroNix saves a copy of " + fileName +
            " that asks for this password before it opens, in any PDF app. It's encrypted with AES-256, the strongest protection PDFs have."));
        Body.Children.Add(Labelled("Password", _password));
        Body.Children.Add(Labelled("Type it again", _again));
        Body.Children.Add(_show);
        Body.Children.Add(_strength);
        Body.Children.Add(_match);
        Body.Children.Add(new TextBlock
        {
            Text = "Keep the password somewhere safe. If it's forgotten, nobody can open the copy: not NorroNix, and not TordaVex.",
            TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = FontWeight.SemiBold
        });

        // Problem is checked again at click time, so the dialog result is only ever a password
        // that is non-empty and matches the second box.
        _protect = AddButton("Save protected copy…", primary: true, onClick: () => { if (Problem() is null) Close(_password.Text); });
        AddButton("Cancel", primary: false, onClick: () => Close(null));

        _password.TextChanged += (_, _) => Update();
        _again.TextChanged += (_, _) => Update();
        // A PasswordChar of '\0' shows plain text, and both boxes switch together so they always
        // match the tick.
        _show.IsCheckedChanged += (_, _) => { char c = _show.IsChecked == true ? '\0' : '•'; _password.PasswordChar = c; _again.PasswordChar = c; };
        Opened += (_, _) => _password.Focus();
        // This first call starts the save button disabled and hides both status lines while the
        // boxes are empty.
        Update();
    }

    /// <summary>
    /// The task completes with the typed password on save, or null when Cancel is pressed.
    /// </summary>
    public static Task<string?> AskAsync(Window owner, string fileName) => new ProtectDialog(fileName).ShowDialog<string?>(owner);

    private static TextBox Box(string name)
    {
        // MaxLength limits typing to 120 characters, so Strength never sees a longer string from
        // this dialog.
        var t = new TextBox { PasswordChar = '•', FontSize = 16, Padding = new Thickness(10, 8), MaxLength = 120 };
        AutomationProperties.SetName(t, name);
        return t;
    }

    // Why the password can't be used, or null when it can.
    private string? Problem()
    {
        string p = _password.Text ?? "";
        if (p.Length == 0) return "Type a password.";
        // An empty second box gets a gentler prompt than one that holds different text.
        if (p != (_again.Text ?? "")) return (_again.Text ?? "").Length == 0 ? "Type the password again to make sure it's right." : "The two passwords don't match yet.";
        return null;
    }

    private void Update()
    {
        _protect.IsEnabled = Problem() is null;
        string p = _password.Text ?? "";
        (string label, string colour) = Strength(p) switch
        {
            >= 3 => ("Strong.", "#007956"),
            2 => ("Fair. Longer would be stronger.", "#8a4b00"),
            1 => ("Weak: easy to guess. Longer is better, for example three or four words.", "#a8232b"),
            _ => ("", "#7a8aa0"),
        };
        _strength.Text = label.Length > 0 ? "Strength: " + label : "";
        _strength.Foreground = new SolidColorBrush(Color.Parse(colour));
        _strength.IsVisible = label.Length > 0;
        // While the first box is empty this stays blank, so "Type a password." is never shown and
        // the disabled button is the only sign.
        _match.Text = p.Length > 0 ? Problem() ?? "" : "";
        _match.IsVisible = _match.Text.Length > 0;
    }

    // 0 empty, 1 weak, 2 fair, 3 strong. Length counts most, mixing character kinds any.
    internal static int Strength(string password)
    {
        if (password.Length == 0) return 0;
        // kinds counts how many of four character classes appear, from 0 to 4.
        int kinds = new[] { password.Any(char.IsLower), password.Any(char.IsUpper), password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)) }.Count(k => k);
        int score = password.Length + (kinds >= 3 ? 2 : 0);
        // For example, "correct horse battery" has length 21 and 2 kinds, so it scores 21 and is
        // strong (3). "Abc123!x" has 4 kinds, so it scores 8 + 2 = 10 and is weak (1).
        return score >= 18 ? 3 : score >= 12 ? 2 : 1;
    }
}
