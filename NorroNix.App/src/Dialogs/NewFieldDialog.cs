using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using NorroNix.Engine;

namespace NorroNix.App.Dialogs;

/// <summary>Asks what to call a field the applicant adds by marking an area (or by
/// tapping where a small one sits) that the form auto-detection didn't already
/// cover. Resolves to the chosen label and required flag, or null if cancelled.</summary>
internal sealed partial class NewFieldDialog : Dialog
{
    private readonly TextBox _label;
    private readonly CheckBox _required;

    public static Task<(string Label, bool Required)?> AskAsync(Window owner, NewFieldKind kind, string suggestion)
        => new NewFieldDialog(kind, suggestion).ShowDialog<(string, bool)?>(owner);

    private void Confirm()
    {
        // A blank or whitespace-only label keeps the dialog open and returns focus to the box.
        if (!string.IsNullOrWhiteSpace(_label.Text))
            Close((_label.Text.Trim(), _required.IsChecked == true));
        else
            _label.Focus();
    }

    private void Cancel() => Close(null);

    private void OnOpened(object? sender, EventArgs e)
    {
        _label.Focus();
        // The suggestion is selected so typing replaces it outright.
        _label.SelectAll();
    }
}
