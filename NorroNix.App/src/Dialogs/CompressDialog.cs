/*
 * Shows a modal window that states a file's size and offers three compression levels, returning
 * the chosen CompressLevel or null on cancel. The Levels table drives both the radio buttons and
 * the result: button i stands for Levels[i], so the two must stay in the same order.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorroNix.Engine;

namespace NorroNix.App.Dialogs;

/// <summary>
/// One row of the Levels table; Name and Description are shown to the reader, and Dpi and Quality
/// go back to the caller with the choice.
/// </summary>
internal sealed record CompressLevel(string Name, string Description, int Dpi, int Quality);

/// <summary>Choosing how small to make a copy.</summary>
internal sealed class CompressDialog : Dialog
{
    internal static readonly CompressLevel[] Levels =
    {
        new("Smallest", "For email and the web. Pictures at screen sharpness (96 dpi).", 96, 60),
        new("Standard", "Good for most uses, including printing at home or the office (150 dpi).", 150, 75),
        new("High quality", "Keeps pictures sharp for careful printing (220 dpi). Shrinks less.", 220, 85)
    };

    readonly RadioButton[] _choices;

    CompressDialog(string fileName, long bytes) : base("Compress a PDF", width: 600)
    {
        Body.Children.Add(Paragraph($"{fileName} is {Size(bytes)}. NorroNix makes a smaller copy, mostly by resaving large pictures; the words stay exactly as they are. This PDF isn't changed."));

        // Every button shares the group "level", so checking one unchecks the others.
        _choices = Levels.Select(level =>
        {
            var radio = new RadioButton { GroupName = "level", FontSize = 16 };
            radio.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = level.Name, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = level.Description, FontSize = 14, TextWrapping = TextWrapping.Wrap, Classes = { "secondary" } }
                }
            };
            return radio;
        }).ToArray();
        for (int i = 0; i < _choices.Length; i++)
        {
            Avalonia.Automation.AutomationProperties.SetName(_choices[i], Levels[i].Name);
            Body.Children.Add(_choices[i]);
        }
        // Standard, at index 1, is preselected.
        _choices[1].IsChecked = true;

        AddButton("Compress", primary: true, () =>
        {
            // FindIndex gives -1 if no button is checked, and the result then falls back to
            // Standard at index 1.
            int picked = Array.FindIndex(_choices, b => b.IsChecked == true);
            Close(Levels[picked >= 0 ? picked : 1]);
        });
        AddButton("Cancel", primary: false, () => Close(null));
    }

    /// <summary>Asks how small to make the copy; null when the reader cancels.</summary>
    public static Task<CompressLevel?> AskAsync(Window owner, string fileName, long bytes)
        => new CompressDialog(fileName, bytes).ShowDialog<CompressLevel?>(owner);

    /// <summary>
    /// 1048576 is 1024 × 1024. For example, 1572864 gives "1.5 MB", 2048 gives "2 KB" and 500 gives
    /// "500 bytes".
    /// </summary>
    internal static string Size(long bytes) => bytes switch
    {
        >= 1048576 => $"{bytes / 1048576.0:0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes:N0} bytes"
    };
}
