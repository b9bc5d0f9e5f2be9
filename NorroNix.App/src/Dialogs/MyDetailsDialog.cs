/*
 * Builds an editable grid of text boxes from a MyDetails value, one box per field, kept in a
 * dictionary by field key. Saving closes the dialog with a new MyDetails made from the trimmed box
 * texts, and Cancel closes it with null. A local helper places each labelled box in the grid and
 * moves a shared row counter forward, so the order of its calls sets the layout.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using NorroNix.App.Storage;

namespace NorroNix.App.Dialogs;

/// <summary>The "My details" dialog: the applicant's reusable form values that
/// NorroNix matches names/emails/company/etc. fields against to pre-fill forms.</summary>
internal sealed class MyDetailsDialog : Dialog
{
    private readonly Dictionary<string, TextBox> _boxes = new();

    public MyDetailsDialog(MyDetails current) : base("My details", width: 620)
    {
        Body.Children.Add(Paragraph("NorroNix uses these to fill in forms for you. They're stored on this computer only, encrypted with your Windows login."));
        // Seven Auto rows are needed: full name takes row 0, five pairs fill rows 1 to 5, and
        // Country sits alone in row 6.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions(string.Join(',', Enumerable.Repeat("Auto", 7)))
        };
        // The local Labelled captures this counter. It moves down a row after each right-column
        // box and after the full-name box.
        var row = 0;
        Labelled("FullName", "Full name", current.FullName, 0);
        // The last child is the full-name stack just added. Spanning three columns stretches it
        // across both inputs and the 16-pixel gap.
        grid.Children[^1].SetValue(Grid.ColumnSpanProperty, 3);
        Labelled("FirstName", "First name", current.FirstName, 0);
        Labelled("LastName", "Last name", current.LastName, 2);
        Labelled("Company", "Company", current.Company, 0);
        Labelled("JobTitle", "Job title", current.JobTitle, 2);
        Labelled("Email", "Email", current.Email, 0);
        Labelled("Phone", "Phone", current.Phone, 2);
        Labelled("Street", "Street address", current.Street, 0);
        Labelled("City", "City", current.City, 2);
        Labelled("State", "State", current.State, 0);
        Labelled("Zip", "ZIP code", current.Zip, 2);
        Labelled("Country", "Country", current.Country, 0);
        Body.Children.Add(grid);

        AddButton("Save my details", primary: true, () => Close(Collect()));
        AddButton("Cancel", primary: false, () => Close(null));
        Opened += (_, _) => _boxes["FullName"].Focus();

        void Labelled(string key, string label, string value, int column, string? hint = null)
        {
            var box = new TextBox { Text = value, FontSize = 16, Padding = new Thickness(10, 8) };
            // The indexer overwrites, so a repeated key would leave only the later box for Collect
            // to read.
            _boxes[key] = box;
            var stack = Dialog.Labelled(label, box, hint);
            stack.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(stack, row);
            Grid.SetColumn(stack, column);
            grid.Children.Add(stack);
            if (column == 2 || key == "FullName") row++;
        }
    }

    private MyDetails Collect()
    {
        // A box with null text yields an empty string. Surrounding whitespace is dropped before
        // saving.
        string V(string key) => _boxes[key].Text?.Trim() ?? "";
        return new MyDetails
        {
            FullName = V("FullName"),
            FirstName = V("FirstName"),
            LastName = V("LastName"),
            Company = V("Company"),
            JobTitle = V("JobTitle"),
            Email = V("Email"),
            Phone = V("Phone"),
            Street = V("Street"),
            City = V("City"),
            State = V("State"),
            Zip = V("Zip"),
            Country = V("Country"),
        };
    }
}
