using Avalonia;
using Avalonia.Controls;
using NorroNix.Engine;
using NorroNix.Engine.Compare;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    private IReadOnlyList<AccessibilityCheck>? _accessibility;
    private int? _currentFigure;
    private bool _fixingAccessibility;
    /// <summary>
    /// A count of PDFs per pinned folder, not a byte or pixel size.
    /// </summary>
    private const int PdfsPerPinnedFolder = 5;
    private ToolCategory? _activeTab;
    private PdfDocument? _document;
    private string? _documentPath;
    private string? _pendingPasswordPath;
    private AboutWindow? _about;
    private Action? _progressCancel;

    /// <summary>
    /// A stroke width for drawn comments, in the same units as the stroke's coordinate pairs.
    /// </summary>
    private const double DrawingWidth = 2.5;
    private bool _commenting;
    private CommentTool _commentTool;
    /// <summary>
    /// Null when no stroke is being collected. Each pair holds one point's two coordinates.
    /// </summary>
    private List<(double, double)>? _stroke;
    private PageView? _strokePage;
    private int _commentsGeneration;

    private const int MaxListedChanges = 400;
    private CompareResult? _comparison;
    private string? _comparedOlder;

    /// <summary>
    /// This step count is a second undo limit, kept alongside the byte budget below.
    /// </summary>
    private const int MaxUndoSteps = 30;
    /// <summary>
    /// The L suffix makes the product a 64-bit long: 400 × 1024 × 1024 = 419,430,400 bytes (400
    /// MiB). Keep the suffix if the figure grows past int range.
    /// </summary>
    private const long MaxUndoBytes = 400L * 1024 * 1024;
    private bool _closingConfirmed;
    private int _savedUndoDepth;

    private bool _editingText;
    private bool _syncingEditToggle;
    private PageParagraph? _activeParagraph;
    private TextBox? _paragraphBox;
    private int? _previewPage;
    private TextBlock? _previewNote;
    private Button? _applyButton;
    private int _previewGeneration;
    private bool _applying;

    private const double FillSignWidth = 400;
    private FormField? _activeField;
    /// <summary>
    /// The placement action takes a page number and a rectangle on that page. It runs
    /// asynchronously, so it returns a Task.
    /// </summary>
    private Func<int, PageRect, Task>? _placeAction;
    private bool _placeByDragging;
    private (PageView, Point)? _dragStart;
    /// <summary>
    /// Maps a page view and two coordinates to the rectangle a placement would cover there.
    /// </summary>
    private Func<PageView, double, double, PageRect>? _placementPreview;

    private CancellationTokenSource? _findCancel;
    private bool _lastMatchCase;

    /// <summary>The share of the page a full-page picture covers.</summary>
    private const double FullPagePicture = 0.85;

    /// <summary>The picture the buttons above the page act on.</summary>
    private PagePicture? _selectedPicture;

    /// <summary>
    /// True while changing the picture's size, position or type from the controls above
    /// the page — those changes must not re-read the controls they came from.
    /// </summary>
    private bool _changingPicture;

    /// <summary>
    /// True once the user clicks the licence bar's "Hide" button — until next launch.
    /// </summary>
    private bool _bannerHidden;

    /// <summary>Movement past this many pixels turns a press into a drag.</summary>
    private const double DragThreshold = 6;

    /// <summary>A few screens of tiles stay rendered; the rest free their memory.</summary>
    private const double KeepTileScreens = 4;

    /// <summary>The page a shift-click range is built from.</summary>
    private int _organizeAnchor = -1;

    /// <summary>
    /// The page under the pointer — the far end of a shift-click range.
    /// </summary>
    private int _organizeCursor = -1;

    private bool _organizing;
    private bool _syncingOrganizeToggle;
    private bool _fillSignBeforeOrganize;
    private bool _tileLoopRunning;
    private int _tileGeneration;

    /// <summary>The tile the pointer button was pressed on.</summary>
    private OrganizeTile? _pressedTile;

    private Point _pressPoint;
    private bool _dragging;
    private bool _selectOnRelease;

    private bool _preparing;
    private NewFieldKind _prepareKind;
    private (PageView Page, double X, double Y)? _prepareDragStart;

    private bool _printing;

    private bool _redacting;
    private RedactTool _redactTool;
    private (PageView, double, double)? _redactDragStart;

    /// <summary>
    /// A selection is tied to one page view and its text. The two ints bound the selected span.
    /// </summary>
    private (PageView Page, PageText Text, int Anchor, int Focus)? _selection;
    private bool _selecting;

    /// <summary>The size of an icon beside a line of text, in device-independent pixels.</summary>
    private const double IconSize = 20;
    /// <summary>
    /// How much bigger the icon of a main action (a card on the start screen) is than an ordinary one.
    /// </summary>
    private const double PrimaryActionIconScale = 1.4;

    private const double PageSideMargin = 32;
    private const double PageGap = 20;
    private const double ThumbnailWidth = 150;
    private const int MaxBookmarksShown = 2000;
    private const double KeepScreens = 3;

    /// <summary>
    /// Past this many pixels a page render stops earning its memory.
    /// </summary>
    private const long MaxPagePixels = 25_000_000;

    /// <summary>Fit-to-width by default.</summary>
    private ZoomMode _zoomMode = ZoomMode.FitWidth;
    /// <summary>
    /// False shows single pages. True shows pages side by side.
    /// </summary>
    private bool _twoPage;

    /// <summary>Bumped on every re-render, so an older render never lands late.</summary>
    private int _renderGeneration;

    private bool _renderLoopRunning;
    private bool _thumbnailLoopRunning;

    /// <summary>
    /// Page boxes start counting at zero here, unlike the -1 sentinel used for the organize fields.
    /// </summary>
    private int _currentPage;  // what the page box shows
    private bool _settingZoomBox;
}
