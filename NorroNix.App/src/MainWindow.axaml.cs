/*
 * The application's main window: it builds the home page (category tabs, a searchable tool list,
 * recommended tool cards, recent files and pinned folders) and wires its buttons, then calls one
 * Initialize method per feature area. The fields hold state those feature areas share, such as the
 * open document's figures, form fields, find matches, cached paragraphs and pictures, organize
 * tiles, redaction marks, page views and zoom. ShowView keeps exactly one of the home, password
 * and document views visible, and GoHome and ShowMessage both return to home through it. One
 * window-level key handler routes F1, Escape, F3 and the Ctrl or Cmd shortcuts to whichever mode
 * is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Platform = Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorroNix.Engine;
using NorroNix.Engine.Forms;
using NorroNix.Engine.Storage;
using NorroNix.Licensing;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    IReadOnlyList<PdfFigure> _figures = Array.Empty<PdfFigure>();
    readonly RecentFiles _recent = new(RecentFiles.DefaultStorePath);
    readonly PinnedFolders _pinned = new(PinnedFolders.DefaultStorePath);
    readonly List<ToggleButton> _tabs = new();
    InkColor _commentColor = CommentPalette[0].Color;
    int _currentChange = -1;
    /// <summary>
    /// Each entry holds a whole byte array, and the newest and oldest ends of the list can both be
    /// reached cheaply.
    /// </summary>
    readonly LinkedList<byte[]> _undo = new();
    /// <summary>
    /// Results are cached by an int key; the set below is keyed the same way.
    /// </summary>
    readonly Dictionary<int, IReadOnlyList<PageParagraph>> _paragraphs = new();
    readonly HashSet<int> _paragraphsLoading = new();
    readonly DispatcherTimer _previewTimer = new() { Interval = PreviewDelay };
    IReadOnlyList<FormField> _fields = Array.Empty<FormField>();
    readonly Dictionary<(int, int), Control> _fieldEditors = new();
    /// <summary>
    /// Find waits for 350 ms of quiet after typing before it acts.
    /// </summary>
    readonly DispatcherTimer _findDelay = new() { Interval = TimeSpan.FromMilliseconds(350) };
    IReadOnlyList<TextMatch> _matches = Array.Empty<TextMatch>();
    int _currentMatch = -1;
    string _lastQuery = "";
    readonly Dictionary<int, IReadOnlyList<PagePicture>> _pictures = new();
    readonly LicenseStore _licenseStore = new();
    /// <summary>
    /// A starting status built from no organization, null values and minimum dates, held until
    /// licensing is initialized.
    /// </summary>
    LicenseStatus _license = LicenseStatus.Evaluate(OrganizationInfo.None, null, null, DateOnly.MinValue, DateOnly.MinValue);
    readonly List<OrganizeTile> _tiles = new();
    /// <summary>
    /// A SortedSet keeps the selected indices unique and in ascending order, whatever order they
    /// were picked in.
    /// </summary>
    readonly SortedSet<int> _organizeSelected = new();
    int _dropGap = -1;
    readonly List<RedactionMark> _redactMarks = new();
    int _redactedAtUndoDepth = -1;
    readonly List<PageView> _pages = new();
    readonly List<(Border Border, Image Image, int Index)> _thumbnails = new();
    double _zoomPercent = 100;

    public MainWindow()
    {
        // The named controls used by the rest of the constructor come from this call, so it must
        // run first.
        InitializeComponent(true);
        VersionText.Text = "NorroNix " + AppInfo.Version;
        BuildTabs();
        BuildToolList();
        BuildCards();
        // The recent list is read from its store here and again each time GoHome runs.
        ShowRecentFiles(_recent.Load());
        ShowPinnedFolders();

        HomeButton.Click += (_, _) => GoHome();
        OpenButton.Click += async (_, _) => await OpenFromPickerAsync();
        BigOpenButton.Click += async (_, _) => await OpenFromPickerAsync();
        AboutButton.Click += async (_, _) => await ShowAboutAsync();
        PinFolderButton.Click += async (_, _) => await PinFolderAsync();
        MessageCloseButton.Click += (_, _) => MessageBar.IsVisible = false;
        ProgressCancelButton.Click += (_, _) => _progressCancel?.Invoke();
        CloseDocumentButton.Click += async (_, _) => await CloseWithCheckAsync();
        PasswordOpenButton.Click += async (_, _) => await SubmitPasswordAsync();
        PasswordCancelButton.Click += (_, _) => GoHome();
        PasswordBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SubmitPasswordAsync(); };
        // The list is rebuilt on every keystroke, so it always matches the current text.
        SearchBox.TextChanged += (_, _) => BuildToolList();
        SearchBox.KeyDown += (_, e) =>
        {
            // VisibleTools reruns the filter here, so Enter runs whichever tool is currently at
            // the top of the list.
            if (e.Key == Key.Enter && VisibleTools().FirstOrDefault() is { } first)
            {
                RunTool(first);
                return;
            }
            if (e.Key == Key.Escape)
                SearchBox.Text = "";
        };

        InitializeViewer();
        InitializeFind();
        InitializeSelection();
        InitializePrinting();
        InitializeEditing();
        InitializeLicensing();
        InitializeComments();
        InitializeRedact();
        InitializePrepareForm();
        // NameIconButtons runs after every Initialize call, so buttons those calls add to the
        // logical tree get names too; buttons added later do not.
        App.NameButtons(this);
        InitializeFillSign();
        InitializeOrganize();
        InitializeEditText();
        NameIconButtons(this);

        // A file can also be opened by dragging it onto the window.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Listening for Direct and Bubble events means drags over child controls still reach the
        // window's handlers.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        KeyDown += OnWindowKeyDown;

        // Coming back to the window refreshes the pinned folders.
        Activated += (_, _) => ShowPinnedFolders();
        // Closing the window disposes any document that is still open.
        Closed += (_, _) => _document?.Dispose();
    }

    /// <summary>
    /// Gives every button without an accessible name one: the text of its tooltip if it has one,
    /// else the text of its icon. Run once the tree is built.
    /// </summary>
    static void NameIconButtons(Avalonia.LogicalTree.ILogical root)
    {
        // Buttons that already have a name, such as the tool buttons that BuildToolList names
        // itself, keep it.
        foreach (var button in root.GetLogicalDescendants().OfType<Button>())
        {
            if (!string.IsNullOrEmpty(AutomationProperties.GetName(button)))
                continue;
            // A tooltip is used only if it is a plain string. Otherwise the non-blank texts of the
            // button's TextBlocks are joined with spaces, and if there are none the result is
            // empty and no name is set.
            var name = (ToolTip.GetTip(button) as string)
                ?? string.Join(' ',
                    button.GetLogicalDescendants().OfType<TextBlock>()
                        .Select(t => t.Text)
                        .Where(t => !string.IsNullOrWhiteSpace(t)));
            if (!string.IsNullOrWhiteSpace(name))
                AutomationProperties.SetName(button, name);
        }
    }

    /// <summary>Opens a file named on the command line, once the window is up.</summary>
    public void OpenOnStartup(string path) =>
        Dispatcher.UIThread.Post(async () => await OpenPathAsync(path));

    /// <summary>Only the chosen page is on screen; everything else is out of the way.</summary>
    void ShowView(Control view)
    {
        HomeView.IsVisible = view == HomeView;
        PasswordView.IsVisible = view == PasswordView;
        DocumentView.IsVisible = view == DocumentView;
    }

    /// <summary>The start page: open a file, or use one of the tools.</summary>
    void GoHome()
    {
        // Clearing this drops a password prompt the user walked away from.
        _pendingPasswordPath = null;
        ShowRecentFiles(_recent.Load());
        ShowPinnedFolders();
        ShowView(HomeView);
        // Going home leaves the document open, so the status bar says so and points to Close.
        StatusText.Text = _document == null
            ? "Ready"
            : Path.GetFileName(_documentPath) + " is still open. Use Close to close it.";
    }

    /// <summary>
    /// Says something is wrong and puts you back at the start. The message stays up until you
    /// dismiss it.
    /// </summary>
    void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageBar.IsVisible = true;
        // The message always leaves the user on the home view, whatever view was showing.
        ShowView(HomeView);
        StatusText.Text = message;
    }

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl on Windows and Linux, Cmd (Meta) on Mac.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // F1 is checked before any modifier test, so it opens About with or without Ctrl.
        if (e.Key == Key.F1)
        {
            e.Handled = true;
            Fire(ShowAboutAsync());
        }
        else if (e.Key == Key.Escape && PlacementBar.IsVisible)
        {
            e.Handled = true;
            EndPlacement("Cancelled.");
        }
        else if (e.Key == Key.Escape && FindBar.IsVisible)
        {
            e.Handled = true;
            CloseFind();
        }
        else if (e.Key == Key.Escape && _preparing)
        {
            e.Handled = true;
            ExitPrepareForm();
        }
        else if (e.Key == Key.Escape && _redacting)
        {
            e.Handled = true;
            ExitRedact();
        }
        else if (e.Key == Key.Escape && _commenting)
        {
            e.Handled = true;
            ExitComments();
        }
        else if (e.Key == Key.Escape && _editingText)
        {
            e.Handled = true;
            // In edit text, the first Escape closes the open paragraph and the next one leaves the
            // mode.
            if (_activeParagraph != null)
                CloseParagraph();
            else
                ExitEditText();
        }
        else if (!ctrl)
        {
            // F3 steps to the next match, Shift+F3 to the previous one.
            if (_document != null && DocumentView.IsVisible && !_organizing &&
                e.Key == Key.F3)
            {
                e.Handled = true;
                MoveToMatch(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            }
        }
        else
        {
            // A case that breaks before setting Handled lets the key keep routing, so a control
            // can still act on it.
            switch (e.Key)
            {
                case Key.O:
                    e.Handled = true;
                    Fire(OpenFromPickerAsync());
                    break;
                case Key.K:
                    e.Handled = true;
                    // Ctrl+K works without a document: it focuses the tool search box and selects
                    // its text so typing replaces it.
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    break;
                case Key.W:
                    if (_document == null) break;
                    e.Handled = true;
                    Fire(CloseWithCheckAsync());
                    break;
                case Key.S:
                    if (_document == null) break;
                    e.Handled = true;
                    // Shift+Ctrl+S chooses Save As and plain Ctrl+S chooses Save.
                    Fire(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? SaveAsAsync() : SaveAsync());
                    break;
                case Key.P:
                    if (_document == null) break;
                    e.Handled = true;
                    Fire(PrintAsync());
                    break;
                case Key.C:
                    if (_document == null || _organizing) break;
                    // Leave copy alone when the user has selected text in a field: that is the
                    // field's own copy, and it should reach the system clipboard.
                    if (FocusManager?.GetFocusedElement() is TextBox) break;
                    e.Handled = true;
                    Fire(CopySelectionAsync());
                    break;
                case Key.D0:
                case Key.NumPad0:
                    if (_document != null && !_organizing)
                    {
                        e.Handled = true;
                        // Ctrl+0 switches to fit width and passes the current percentage along
                        // with it.
                        SetZoom(ZoomMode.FitWidth, _zoomPercent);
                    }
                    break;
                case Key.F:
                    if (_document == null || _organizing) break;
                    e.Handled = true;
                    OpenFind();
                    break;
                case Key.OemPlus:
                case Key.Add:
                    if (_document == null || _organizing) break;
                    e.Handled = true;
                    ZoomBy(1);
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    if (_document == null || _organizing) break;
                    e.Handled = true;
                    ZoomBy(-1);
                    break;
                case Key.Z:
                    // Ctrl+Z is left alone while a TextBox has focus, so the text box's own undo
                    // still works there.
                    if (_document == null || FocusManager?.GetFocusedElement() is TextBox) break;
                    e.Handled = true;
                    Undo();
                    break;
            }
        }
    }

    void BuildTabs()
    {
        // Each tab is a ToggleButton, but its click unchecks all the others, so together they
        // behave like radio buttons.
        void AddTab(string text, ToolCategory? category)
        {
            var tab = new ToggleButton { Content = text, Classes = { "tab" } };
            tab.Click += (_, _) =>
            {
                _activeTab = category;
                foreach (var t in _tabs)
                    t.IsChecked = t == tab;
                // The heading shows the tab's text in capitals; the all tools tab has a null
                // category.
                ToolListHeading.Text = (category == null ? "All tools" : text).ToUpperInvariant();
                BuildToolList();
            };
            _tabs.Add(tab);
            TabsPanel.Children.Add(tab);
        }
        AddTab("All tools", null);
        AddTab("Read", ToolCategory.Read);
        AddTab("Edit", ToolCategory.Edit);
        AddTab("Convert", ToolCategory.Convert);
        AddTab("E-Sign", ToolCategory.ESign);
        // At startup the first tab, all tools, is shown as checked.
        _tabs[0].IsChecked = true;
    }

    /// <summary>The tools the current tab and search box leave visible.</summary>
    IEnumerable<Tool> VisibleTools()
    {
        // Null text counts as empty, and an empty query lets every tool in the active tab through.
        var query = SearchBox.Text?.Trim() ?? "";
        // A tool is listed if it belongs to the active category, or any tab is active, and its
        // name or description contains the query, ignoring case.
        return Tools.All.Where(t =>
            (_activeTab == null || t.Category == _activeTab) &&
            (query.Length == 0
                || t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.Description.Contains(query, StringComparison.OrdinalIgnoreCase)));
    }

    void BuildToolList()
    {
        // The whole list is rebuilt from scratch each time rather than updated in place.
        ToolList.Children.Clear();
        foreach (var tool in VisibleTools())
        {
            // Three columns: the icon, the name in the stretching middle column where it is cut
            // off with an ellipsis, and an optional tag.
            var label = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto") };
            label.Children.Add(new Icons.IconView(tool.Icon, IconSize)
            {
                Margin = new(0, 0, 12, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            var name = new TextBlock { Text = tool.Name, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(name, 1);
            label.Children.Add(name);
            if (!tool.Ready)
            {
                var soon = SoonTag("Soon");
                Grid.SetColumn(soon, 2);
                label.Children.Add(soon);
            }

            var button = new Button { Content = label, Classes = { "tool" } };
            ToolTip.SetTip(button, tool.Description);
            // Screen readers hear the name with "(coming soon)" added for tools that are not ready
            // yet.
            AutomationProperties.SetName(button, tool.Ready ? tool.Name : $"{tool.Name} (coming soon)");
            AutomationProperties.SetHelpText(button, tool.Description);
            // Tools that are not ready still get a click handler; RunTool decides what happens
            // then.
            button.Click += (_, _) => RunTool(tool);
            ToolList.Children.Add(button);
        }
        // A message shows in place of the list when the tab and query leave no tools.
        NoToolsText.IsVisible = ToolList.Children.Count == 0;
    }

    void BuildCards()
    {
        foreach (var id in Tools.Recommended)
        {
            // Recommended ids with no matching tool are skipped, so no card is made for them.
            var tool = Tools.All.FirstOrDefault(t => t.Id == id);
            if (tool == null)
                continue;
            var stack = new StackPanel { Spacing = 6 };
            var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            // Card icons are drawn larger than list icons, at the list size times
            // PrimaryActionIconScale.
            head.Children.Add(new Icons.IconView(tool.Icon, IconSize * PrimaryActionIconScale)
            {
                Foreground = Brush("BrandBrush"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            head.Children.Add(new TextBlock { Text = tool.Name, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brush("NavyBrush") });
            stack.Children.Add(head);
            stack.Children.Add(new TextBlock { Text = tool.Description, TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Brush("Ink2Brush") });
            // Ready tools end with a "Use now" line; tools that are not ready get a "Coming soon"
            // tag with the same 8-pixel top gap.
            stack.Children.Add(!tool.Ready
                ? WithTopMargin(SoonTag("Coming soon"), 8)
                : new TextBlock { Text = "Use now", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brush("BrandBrush"), Margin = new(0, 8, 0, 0) });
            var card = new Button { Content = stack, Classes = { "card" } };
            AutomationProperties.SetName(card, tool.Name);
            AutomationProperties.SetHelpText(card, tool.Description);
            card.Click += (_, _) => RunTool(tool);
            CardsPanel.Children.Add(card);
        }
    }
}
