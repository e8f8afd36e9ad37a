/*
 * Holds the application's visual settings as plain mutable properties: colors as hex strings,
 * sizes in pixels or points, fonts by family name, and flags that switch areas from solid fills to
 * two-stop gradients. Each property carries a Category and Description from System.ComponentModel,
 * which tools such as a property grid read to group and caption it. The class does no parsing,
 * validation or fallback. Empty strings and zero sizes are sentinels that the descriptions tie to
 * other settings, so whatever consumes the theme must resolve them.
 */
using System.ComponentModel;

namespace PelleVo.Models.Theme;

/// <summary>
/// Sealed, with the implicit parameterless constructor and settable properties, so it can be built
/// with new AppTheme() and filled in one property at a time; any property left untouched keeps the
/// default shown here.
/// </summary>
public sealed class AppTheme
{
    /// <summary>
    /// Shares its default #0D4D9C with MenuBarColor, TitleBarColor and PopupTitleBarColor, so by
    /// default these chrome areas are one blue, but each must be changed on its own.
    /// </summary>
    [Category("Chrome"), Description("Top app bar / window accent (hex).")]
    public string AppBarColor { get; set; } = "#0D4D9C";

    [Category("Chrome"), Description("Menu strip and status strip background (hex).")]
    public string MenuBarColor { get; set; } = "#0D4D9C";

    [Category("Menu"), Description("Main menu bar text color (top-level items and status strip text, hex).")]
    public string MenuBarForeColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// An empty string is the sentinel here, not a font name; by its description it resolves to
    /// FontName, which defaults to "Segoe UI".
    /// </summary>
    [Category("Menu"), Description("Main menu bar font family. Empty = Font Name.")]
    public string MenuBarFontName { get; set; } = "";

    /// <summary>
    /// Has no initializer, so it starts at 0, the sentinel that per its description means the
    /// FontSize default of 10 points.
    /// </summary>
    [Category("Menu"), Description("Main menu bar font size (points). Use 0 to match Font Size.")]
    public double MenuBarFontSize { get; set; }

    [Category("Menu"), Description("Dropdown (submenu) panel background (hex).")]
    public string MenuDropDownBackColor { get; set; } = "#FFFFFF";

    [Category("Menu"), Description("Dropdown menu item text color (hex).")]
    public string MenuDropDownForeColor { get; set; } = "#1F2E4D";

    /// <summary>
    /// Hover back and fore colors form a pair: changing only one can leave hovered text with too
    /// little contrast against its background.
    /// </summary>
    [Category("Menu"), Description("Dropdown item background when the mouse hovers (hex).")]
    public string MenuDropDownHoverBackColor { get; set; } = "#C5DCED";

    [Category("Menu"), Description("Dropdown item text color when the mouse hovers (hex).")]
    public string MenuDropDownHoverForeColor { get; set; } = "#0D1B33";

    /// <summary>
    /// Also starts at 0 and so follows FontSize unless set.
    /// </summary>
    [Category("Menu"), Description("Dropdown item font size (points). Use 0 to match Font Size.")]
    public double MenuDropDownFontSize { get; set; }

    [Category("Menu"), Description("Top-level menu item background when the mouse hovers (hex).")]
    public string MainMenuHoverBackColor { get; set; } = "#2563B8";

    [Category("Menu"), Description("Top-level menu item text color when the mouse hovers (hex).")]
    public string MainMenuHoverForeColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// A separate stored value, not linked to TitleBarBackgroundColor: setting one leaves the other
    /// as it was, and their defaults already differ (#0D4D9C against #0F5BB3).
    /// </summary>
    [Category("Chrome"), Description("Legacy alias; use TitleBarBackgroundColor. Top strip behind the main title text (hex).")]
    public string TitleBarColor { get; set; } = "#0D4D9C";

    [Category("Title bar"), Description("Background for the main header/title strip (hex). Shown below the menu in the main window.")]
    public string TitleBarBackgroundColor { get; set; } = "#0F5BB3";

    [Category("Title bar"), Description("Title / business name text color on the header strip (hex).")]
    public string TitleBarFontColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// A plain int with no bounds check, so zero or negative pixel heights are stored as given.
    /// </summary>
    [Category("Inputs"), Description("Search textbox height (pixels) for screens that tag textboxes as SearchTextBox.")]
    public int SearchTextBoxHeight { get; set; } = 34;

    /// <summary>
    /// This and SearchTextBoxForeColor start empty, so by their descriptions an unchanged search
    /// box takes InputBackColor (#FFFFFF) and InputForeColor (#1F2E4D).
    /// </summary>
    [Category("Inputs"), Description("Search box background (hex). Empty = Input Back Color.")]
    public string SearchTextBoxBackColor { get; set; } = "";

    [Category("Inputs"), Description("Search box text color (hex). Empty = Input Fore Color.")]
    public string SearchTextBoxForeColor { get; set; } = "";

    [Category("Inputs"), Description("Search box font family. Empty = Font Name.")]
    public string SearchTextBoxFontName { get; set; } = "";

    [Category("Inputs"), Description("Search box font size (points). 0 = Font Size.")]
    public double SearchTextBoxFontSize { get; set; }

    /// <summary>
    /// Unlike most per-area sizes it defaults to 14 rather than 0, so title text does not track
    /// FontSize, and its description gives 0 no fallback meaning.
    /// </summary>
    [Category("Title bar"), Description("Title / business name font size (points).")]
    public double TitleBarFontSize { get; set; } = 14;

    [Category("Title bar"), Description("Title / business name font family. Empty = Font Name.")]
    public string TitleBarFontName { get; set; } = "";

    [Category("Title bar"), Description("Popup/window title bar (native caption) background color (hex).")]
    public string PopupTitleBarColor { get; set; } = "#0D4D9C";

    /// <summary>
    /// BackgroundGradientFrom has the same default (#E3E3E3), so turning on UseBackgroundGradient
    /// without other changes starts the gradient from this solid color.
    /// </summary>
    [Category("Chrome"), Description("Main workspace background (very light blue/off-white).")]
    public string BackgroundColor { get; set; } = "#E3E3E3";

    [Category("Text"), Description("Default body text color (hex).")]
    public string FontColor { get; set; } = "#1E2D45";

    /// <summary>
    /// The target of the six per-area size sentinels set to 0 (menu bar, dropdown, search box, grid
    /// header, grid row, status strip); a double, so values such as 9.5 points are kept.
    /// </summary>
    [Category("Text"), Description("Body font size (points).")]
    public double FontSize { get; set; } = 10;

    /// <summary>
    /// The target of the eight per-area font names left empty by default.
    /// </summary>
    [Category("Text"), Description("Default UI font family (Segoe UI if empty).")]
    public string FontName { get; set; } = "Segoe UI";

    [Category("Text"), Description("Label and static text color (hex).")]
    public string LabelColor { get; set; } = "#1E2D45";

    [Category("Inputs"), Description("Text box / combo background (hex).")]
    public string InputBackColor { get; set; } = "#FFFFFF";

    [Category("Inputs"), Description("Text box / combo foreground (hex).")]
    public string InputForeColor { get; set; } = "#1F2E4D";

    [Category("Buttons"), Description("Standard action buttons (hex).")]
    public string ButtonColor { get; set; } = "#2F64B3";

    /// <summary>
    /// Also named as the fallback for GridSelectedRowBackColor; PrimaryButtonGradientFrom shares
    /// its default.
    /// </summary>
    [Category("Buttons"), Description("Primary actions (Search, Add) — slightly brighter (hex). Tag controls with Tag=\"Primary\".")]
    public string PrimaryButtonColor { get; set; } = "#1E5AAE";

    [Category("Buttons"), Description("Font size (points) for buttons.")]
    public double ButtonFontSize { get; set; } = 9;

    [Category("Buttons"), Description("Button font family. Empty = Font Name.")]
    public string ButtonFontName { get; set; } = "";

    [Category("Buttons"), Description("Button text color (hex).")]
    public string ButtonForeColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// ButtonHeight and ButtonWidth are minimums, 28 by 100 pixels by default; pagination buttons
    /// have their own 26 by 76 sizes and do not follow these.
    /// </summary>
    [Category("Buttons"), Description("Minimum button height (pixels).")]
    public int ButtonHeight { get; set; } = 28;

    [Category("Buttons"), Description("Minimum button width (pixels).")]
    public int ButtonWidth { get; set; } = 100;

    /// <summary>
    /// Its default matches ButtonColor and GridHeaderGradientFrom, so headers and standard buttons
    /// match until one of them is changed.
    /// </summary>
    [Category("Grid"), Description("Column header background (hex).")]
    public string GridHeaderBack { get; set; } = "#2F64B3";

    [Category("Grid"), Description("Column header text (hex).")]
    public string GridHeaderFore { get; set; } = "#FFFFFF";

    /// <summary>
    /// Starting at 0, header text follows FontSize unless set.
    /// </summary>
    [Category("Grid"), Description("Column header font size (points). 0 = Font Size.")]
    public double GridHeaderFontSize { get; set; }

    [Category("Grid"), Description("Column header font family. Empty = Font Name.")]
    public string GridHeaderFontName { get; set; } = "";

    [Category("Grid"), Description("Data row default text color (hex). Empty = Font Color.")]
    public string GridRowForeColor { get; set; } = "";

    [Category("Grid"), Description("Data row font size (points). 0 = Font Size.")]
    public double GridRowFontSize { get; set; }

    [Category("Grid"), Description("Data row font family. Empty = Font Name.")]
    public string GridRowFontName { get; set; } = "";

    [Category("Grid"), Description("Normal (non-alternate) data row background (hex).")]
    public string GridDefaultRowBackColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// This and GridSelectedRowForeColor start empty, so by their descriptions selected rows show
    /// PrimaryButtonColor (#1E5AAE) with #FFFFFF text.
    /// </summary>
    [Category("Grid"), Description("Selected row background (hex). Empty = Primary Button Color.")]
    public string GridSelectedRowBackColor { get; set; } = "";

    [Category("Grid"), Description("Selected row text color (hex). Empty = #FFFFFF.")]
    public string GridSelectedRowForeColor { get; set; } = "";

    /// <summary>
    /// GridAlternatingRowGradientFrom has the same default, so enabling the row gradient keeps this
    /// color at its left edge.
    /// </summary>
    [Category("Grid"), Description("Alternating row background (hex).")]
    public string GridAlternatingRowBack { get; set; } = "#EDF4FD";

    [Category("Grid"), Description("Grid line / border color (hex).")]
    public string GridLineColor { get; set; } = "#9CB5D3";

    [Category("Grid pagination"), Description("First / Prev / Next / Last button width (pixels).")]
    public int PaginationButtonWidth { get; set; } = 76;

    [Category("Grid pagination"), Description("First / Prev / Next / Last button height (pixels).")]
    public int PaginationButtonHeight { get; set; } = 26;

    [Category("Grid pagination"), Description("Pagination button font size (points).")]
    public double PaginationButtonFontSize { get; set; } = 9;

    [Category("Grid pagination"), Description("Pagination button text color (hex).")]
    public string PaginationButtonForeColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// Its default is not empty but the same #2F64B3 as ButtonColor, so the described "empty uses
    /// Button color" path is only taken after it is cleared; changing ButtonColor alone leaves
    /// pagination buttons unchanged.
    /// </summary>
    [Category("Grid pagination"), Description("Pagination button background (hex). Uses main Button color if empty.")]
    public string PaginationButtonBackColor { get; set; } = "#2F64B3";

    [Category("Grid pagination"), Description("Pagination button font family. Empty = Font Name.")]
    public string PaginationButtonFontName { get; set; } = "";

    /// <summary>
    /// This and StatusBarForeColor start empty, so by their descriptions the status strip takes
    /// MenuBarColor and MenuBarForeColor.
    /// </summary>
    [Category("Status bar"), Description("Bottom status strip background (hex). Empty = Menu Bar Color.")]
    public string StatusBarBackColor { get; set; } = "";

    [Category("Status bar"), Description("Status strip text color (hex). Empty = Menu Bar Fore Color.")]
    public string StatusBarForeColor { get; set; } = "";

    [Category("Status bar"), Description("Status strip font family. Empty = Font Name.")]
    public string StatusBarFontName { get; set; } = "";

    [Category("Status bar"), Description("Status strip font size (points). 0 = Font Size.")]
    public double StatusBarFontSize { get; set; }

    /// <summary>
    /// Every Use…Gradient flag is an uninitialized bool and so starts false, which keeps solid
    /// colors in use; each From/To pair stays stored while its flag is off. UseMenuBarGradient also
    /// names the status strip, and this class sets no order between the two flags.
    /// </summary>
    [Category("Status bar"), Description("Paint status strip background as a horizontal gradient.")]
    public bool UseStatusBarGradient { get; set; }

    [Category("Status bar"), Description("Status strip gradient start (hex).")]
    public string StatusBarGradientFrom { get; set; } = "#0D4D9C";

    [Category("Status bar"), Description("Status strip gradient end (hex).")]
    public string StatusBarGradientTo { get; set; } = "#1C3A70";

    /// <summary>
    /// TitleBarGradientFrom defaults to the TitleBarBackgroundColor value (#0F5BB3), so with
    /// defaults, enabling this gradient keeps the left edge as it was and fades to #1C3A70 at the
    /// right.
    /// </summary>
    [Category("Title bar"), Description("Paint the main header strip (behind the business title) as a left-to-right gradient.")]
    public bool UseTitleBarGradient { get; set; }

    [Category("Title bar"), Description("Gradient start color at the left (hex). Used when UseTitleBarGradient is true.")]
    public string TitleBarGradientFrom { get; set; } = "#0F5BB3";

    [Category("Title bar"), Description("Gradient end color at the right (hex). Used when UseTitleBarGradient is true.")]
    public string TitleBarGradientTo { get; set; } = "#1C3A70";

    /// <summary>
    /// MenuBarGradientFrom defaults to the MenuBarColor value, so the gradient begins at the
    /// current solid bar color.
    /// </summary>
    [Category("Chrome"), Description("Paint menu and status strip background as a left-to-right gradient.")]
    public bool UseMenuBarGradient { get; set; }

    [Category("Chrome"), Description("Menu/status strip gradient start (hex).")]
    public string MenuBarGradientFrom { get; set; } = "#0D4D9C";

    [Category("Chrome"), Description("Menu/status strip gradient end (hex).")]
    public string MenuBarGradientTo { get; set; } = "#1C3A70";

    /// <summary>
    /// MenuDropDownBackGradientFrom defaults to MenuDropDownBackColor (#FFFFFF), so the submenu
    /// gradient runs from that white to a pale blue.
    /// </summary>
    [Category("Menu"), Description("Paint submenu (dropdown) panel as a horizontal gradient.")]
    public bool UseMenuDropDownBackGradient { get; set; }

    [Category("Menu"), Description("Submenu background gradient start (hex).")]
    public string MenuDropDownBackGradientFrom { get; set; } = "#FFFFFF";

    [Category("Menu"), Description("Submenu background gradient end (hex).")]
    public string MenuDropDownBackGradientTo { get; set; } = "#E8F2FC";

    [Category("Chrome"), Description("Paint the main form workspace (behind controls) as a gradient.")]
    public bool UseBackgroundGradient { get; set; }

    [Category("Chrome"), Description("Workspace gradient start (hex).")]
    public string BackgroundGradientFrom { get; set; } = "#E3E3E3";

    [Category("Chrome"), Description("Workspace gradient end (hex).")]
    public string BackgroundGradientTo { get; set; } = "#F5F8FC";

    /// <summary>
    /// ButtonGradientFrom defaults to ButtonColor, so the standard button gradient darkens from the
    /// solid button color toward #1E4A8C.
    /// </summary>
    [Category("Buttons"), Description("Paint standard buttons with a horizontal gradient.")]
    public bool UseButtonGradient { get; set; }

    [Category("Buttons"), Description("Standard button gradient start (hex).")]
    public string ButtonGradientFrom { get; set; } = "#2F64B3";

    [Category("Buttons"), Description("Standard button gradient end (hex).")]
    public string ButtonGradientTo { get; set; } = "#1E4A8C";

    [Category("Buttons"), Description("Paint primary (Tag=Primary) buttons with a horizontal gradient.")]
    public bool UsePrimaryButtonGradient { get; set; }

    [Category("Buttons"), Description("Primary button gradient start (hex).")]
    public string PrimaryButtonGradientFrom { get; set; } = "#1E5AAE";

    [Category("Buttons"), Description("Primary button gradient end (hex).")]
    public string PrimaryButtonGradientTo { get; set; } = "#153E78";

    [Category("Grid"), Description("Paint column headers with a horizontal gradient.")]
    public bool UseGridHeaderGradient { get; set; }

    [Category("Grid"), Description("Column header gradient start (hex).")]
    public string GridHeaderGradientFrom { get; set; } = "#2F64B3";

    [Category("Grid"), Description("Column header gradient end (hex).")]
    public string GridHeaderGradientTo { get; set; } = "#1E4A8C";

    [Category("Grid"), Description("Paint alternating data rows with a horizontal gradient.")]
    public bool UseGridAlternatingRowGradient { get; set; }

    [Category("Grid"), Description("Alternating row gradient start (hex).")]
    public string GridAlternatingRowGradientFrom { get; set; } = "#EDF4FD";

    [Category("Grid"), Description("Alternating row gradient end (hex).")]
    public string GridAlternatingRowGradientTo { get; set; } = "#DCEAF8";

    /// <summary>
    /// Per its description only InputBackGradientFrom is used, as a solid fill; InputBackGradientTo
    /// is kept but does not reach text controls.
    /// </summary>
    [Category("Inputs"), Description("Use gradient start color as the solid input background (text boxes cannot paint true gradients).")]
    public bool UseInputBackGradient { get; set; }

    [Category("Inputs"), Description("When UseInputBackGradient is true, input background uses this (hex); ignored for gradient fill.")]
    public string InputBackGradientFrom { get; set; } = "#FFFFFF";

    [Category("Inputs"), Description("Optional blend target for input styling (hex); with text controls, only From is applied as fill.")]
    public string InputBackGradientTo { get; set; } = "#F0F4FA";

    /// <summary>
    /// PaginationButtonGradientFrom defaults to the PaginationButtonBackColor value, so enabling
    /// this keeps the left edge unchanged.
    /// </summary>
    [Category("Grid pagination"), Description("Paint pagination buttons with a horizontal gradient.")]
    public bool UsePaginationButtonGradient { get; set; }

    [Category("Grid pagination"), Description("Pagination button gradient start (hex).")]
    public string PaginationButtonGradientFrom { get; set; } = "#2F64B3";

    /// <summary>
    /// Like every color here it is a plain string with no hex check, so a malformed value is stored
    /// unchanged and only fails where it is read.
    /// </summary>
    [Category("Grid pagination"), Description("Pagination button gradient end (hex).")]
    public string PaginationButtonGradientTo { get; set; } = "#1E4A8C";
}
