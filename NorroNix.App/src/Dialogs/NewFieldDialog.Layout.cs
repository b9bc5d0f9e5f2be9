using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using NorroNix.Engine;

namespace NorroNix.App.Dialogs;

internal sealed partial class NewFieldDialog
{
    /// <summary>
    /// Any kind not named above, plain text included, gets the text field title.
    /// </summary>
    private NewFieldDialog(NewFieldKind kind, string suggestion) : base(kind switch
    {
        NewFieldKind.Checkbox => "Add a tick box",
        NewFieldKind.Signature => "Add a signature field",
        NewFieldKind.MultilineText => "Add a text box for several lines",
        _ => "Add a text field",
    }, 480)
    {
        _label = new TextBox { Text = suggestion, FontSize = 16, Padding = new Thickness(10, 8) };
        _required = new CheckBox
        {
            Content = kind == NewFieldKind.Checkbox ? "It must be ticked" : "It must be filled in",
            FontSize = 15,
        };

        Body.Children.Add(Paragraph("The field goes where you marked it. Its name is what people filling in the form, "
            + "and their screen readers, are told it is for."));
        Body.Children.Add(Labelled("Name", _label));
        Body.Children.Add(_required);

        AddButton("Add field", primary: true, Confirm);
        AddButton("Cancel", primary: false, Cancel);

        // Enter does the same as Add field, so the name can be typed and confirmed without the mouse.
        _label.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the Enter press goes no further to other handlers once the
                // field is confirmed.
                e.Handled = true;
                Confirm();
            }
        };
        Opened += OnOpened;
    }
}
