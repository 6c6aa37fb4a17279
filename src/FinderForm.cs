/*
 * Builds the main window of the search tool. The constructor loads preferences from the base
 * directory and creates the fonts, timers, list tables and controls that the search view and the
 * desk pages use. It then lays out the search controls at fixed positions with anchors, and sets
 * up a four-column virtual-mode grid. Finally it subscribes the event handlers and calls
 * BuildTypes, ApplyGrid and InitDesk. The many fields are state that those handlers and helpers
 * share after construction.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace MagicFinder
{
    public partial class FinderForm : Form
    {
        /// <summary>
        /// Assigned once in the constructor from Preferences.Load(baseDir), before any control is
        /// created.
        /// </summary>
        public Preferences Pref;
        public List<Result> Rows = new List<Result>();
        public DataGridView Grid = new DataGridView();
        TextBox query = new TextBox();
        CheckBox database = new CheckBox();
        Panel sourcePanel = new Panel();
        List<CheckBox> folderChecks = new List<CheckBox>();
        Button search = new Button();
        Button settings = new Button();
        Button typesButton = new Button();
        Label status = new Label();
        Label title = new Label();
        Label footer = new Label();
        PictureBox logo = new PictureBox();
        CheckedListBox types = new CheckedListBox();
        ToolStripDropDown popup;
        Panel typePanel = new Panel();
        ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Bitmap cache keyed by name. The constructor seeds only the "folder" entry, using
        /// FolderIcon().
        /// </summary>
        Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Ticks every 100 ms into timer_Tick once it is enabled. The constructor sets the interval
        /// but never starts it.
        /// </summary>
        Timer timer = new Timer();
        Scan scan;
        Point dragStart;
        bool dragReady;
        bool switching;
        string baseDir;
        Font resultsFont;
        bool editingTypes;
        bool lastDatabase;
        bool layingOutSources;
        /// <summary>
        /// Starts at -1, which is not a valid index of any of the grid's four columns (0–3).
        /// </summary>
        int sortColumn = -1;
        bool sortAscending;

        /// <summary>
        /// The constructor gives both buttons their text but does not add either one to Controls.
        /// </summary>
        Button tabSearch = new Button(), tabLinks = new Button();
        Panel linksPage = new Panel();
        Control[] searchControls;

        bool refreshing;
        DeskSnapshot snapshot;
        DateTime checkedUtc;
        string lastReport;
        List<DeskLink> personal;
        bool linksReadError;
        int page;
        Button notesTab;
        Button orderTab;
        Panel notesPage;
        Panel ordersPage;
        FlowLayoutPanel tiles;
        List<string> extraCategories;
        TextBox scratch;
        ListView tasks;
        ComboBox sorting;
        List<XElement> todos;
        bool noteDirty;
        bool noteError;
        Timer autosave;
        ListView orders;
        CheckBox history;
        Button addOrder;
        Button editOrder;
        Button doneOrder;
        Button deleteOrder;
        Button backOrder;
        Button nextOrder;
        Timer poll;
        int generation;
        int offset;
        bool orderBusy;
        bool more;
        /// <summary>
        /// These fonts are readonly, so the constructor is the only place they can be assigned.
        /// </summary>
        readonly Font categoryHeadingFont;
        readonly Font subcategoryFont;
        readonly Font supplierFont;
        string activityAttempt;
        bool layoutLoading;
        bool backupBusy;
        bool pingBusy;
        string orderLayout;
        Timer activeTimer;
        /// <summary>
        /// Fires every 30 000 ms (30 s) once enabled. It is created in the constructor but not
        /// started or subscribed there.
        /// </summary>
        readonly Timer reminderTimer;
        bool reminderOpen;
        DateTime reminderDeferredUntil;
        string[] suppliers;
        readonly Font sourceRegular;
        readonly Font sourceBold;
        readonly Font linkTileFont;
        readonly ToolTip linkTip;
        readonly ContextMenuStrip orderCopyMenu;

        /// <summary>
        /// baseDir is stored first because Preferences.Load uses it on the next line.
        /// </summary>
        public FinderForm(string baseDir)
        {
            this.baseDir = baseDir;
            Pref = Preferences.Load(baseDir);
            categoryHeadingFont = new Font("Segoe UI", 13, FontStyle.Bold);
            subcategoryFont = new Font("Segoe UI", 10, FontStyle.Bold);
            supplierFont = new Font("Segoe UI", 9, FontStyle.Bold);
            sourceRegular = new Font("Segoe UI", 10);
            sourceBold = new Font("Segoe UI", 10, FontStyle.Bold);
            linkTileFont = new Font("Segoe UI", 9);
            linkTip = new ToolTip();
            orderCopyMenu = new ContextMenuStrip();
            reminderTimer = new Timer { Interval = 30000 };
            popup = new ToolStripDropDown();
            notesTab = new Button { Text = "Notes" };
            orderTab = new Button { Text = "To Order" };
            notesPage = new Panel();
            ordersPage = new Panel();
            // With top-down flow and WrapContents off, tiles stack in one column, and AutoScroll
            // scrolls them vertically.
            tiles = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            personal = new List<DeskLink>();
            extraCategories = new List<string>();
            scratch = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
            // Table builds a ListView from the given header names, here five. The orders table
            // below gets eight.
            tasks = Table("Name", "Added", "Priority", "Heading", "Due");
            sorting = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            todos = new List<XElement>();
            // Fires every 1000 ms once started. Like the other timers here, it is neither enabled
            // nor given a Tick handler in the constructor.
            autosave = new Timer { Interval = 1000 };
            orders = Table("Item", "Link", "Part No.", "Description", "Quantity", "Added by", "Ordered by", "Ordered");
            history = new CheckBox { Text = "History", AutoSize = true };
            // Polls every 60 000 ms (1 min). activeTimer next uses 3 600 000 ms (1 h).
            poll = new Timer { Interval = 60000 };
            activeTimer = new Timer { Interval = 3600000 };
            timer.Interval = 100;
            images["folder"] = FolderIcon();

            // Bounds below assume this 1100×680 client area. For example, settings spans x 1038 +
            // 38 = 1076, which leaves the same 24 px right margin as the 24 px left margin. Right
            // anchors keep that gap when the window grows.
            Text = "Magic Desk"; ClientSize = new Size(1100, 680); MinimumSize = new Size(900, 560);
            title.Text = "Magic Desk"; title.SetBounds(76, 24, 210, 36); title.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            tabSearch.Text = "Search"; tabLinks.Text = "Links";
            settings.SetBounds(1038, 23, 38, 38); settings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            query.SetBounds(24, 84, 650, 30); query.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; query.Font = new Font("Segoe UI", 11);
            typesButton.SetBounds(686, 82, 220, 34); typesButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            search.Text = "Search"; search.SetBounds(916, 82, 160, 34); search.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            database.Text = "Database"; sourcePanel.Controls.Add(database);
            // AutoScroll lets the 84 px-high panel scroll when its contents do not fit.
            sourcePanel.SetBounds(24, 126, 1052, 84); sourcePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; sourcePanel.AutoScroll = true;
            // The grid's bottom edge is 220 + 414 = 634, leaving a 10 px gap above the status and
            // footer labels at y 644. All four anchors make it stretch with the window.
            Grid.SetBounds(24, 220, 1052, 414); Grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // In virtual mode the grid holds no cell values itself. It asks Grid_CellValueNeeded
            // for each visible cell, so that handler must be wired before rows are shown.
            Grid.VirtualMode = true; Grid.ReadOnly = true; Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; Grid.MultiSelect = true;
            Grid.AllowUserToAddRows = Grid.AllowUserToDeleteRows = Grid.AllowUserToResizeRows = false; Grid.RowHeadersVisible = false;
            // Column 0 is an unlabelled 40 px image column with default sorting. Columns 1–3
            // follow.
            Grid.Columns.Add(new DataGridViewImageColumn { HeaderText = "", Width = 40 });
            // Programmatic sort mode means a header click does not reorder rows by itself. Sorting
            // is left to Grid_ColumnHeaderMouseClick.
            Grid.Columns.Add(new DataGridViewImageColumn { HeaderText = "Type", Width = 70, SortMode = DataGridViewColumnSortMode.Programmatic });
            Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", Width = 320, SortMode = DataGridViewColumnSortMode.Programmatic });
            // Fill makes Path take whatever width remains after the fixed 40, 70 and 320 px
            // columns.
            Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Path", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.Programmatic });
            status.SetBounds(24, 644, 760, 24); status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            footer.Text = "Magic Desk Rev 0.17"; footer.TextAlign = ContentAlignment.MiddleRight; footer.SetBounds(796, 644, 280, 24); footer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Adds the two copy actions to the context menu. The constructor does not attach the
            // menu to any control.
            menu.Items.Add("Copy files", null, copyFiles_Click); menu.Items.Add("Copy paths", null, copyPaths_Click);
            // Only the search-view controls are added here. The tab buttons and desk pages are not
            // added in the constructor.
            Controls.AddRange(new Control[] { title, settings, query, typesButton, search, sourcePanel, Grid, status, footer });

            settings.Click += settings_Click; sourcePanel.Resize += sourcePanel_Resize; database.CheckedChanged += database_CheckedChanged; search.Click += search_Click;
            Grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick; Grid.CellValueNeeded += Grid_CellValueNeeded; Grid.CellToolTipTextNeeded += Grid_CellToolTipTextNeeded; Grid.CellMouseClick += Grid_CellMouseClick;
            Grid.MouseDown += Grid_MouseDown; Grid.MouseUp += Grid_MouseUp; Grid.MouseMove += Grid_MouseMove; Grid.KeyDown += Grid_KeyDown;
            timer.Tick += timer_Tick; Shown += FinderForm_Shown; status.TextChanged += status_TextChanged; FormClosing += FinderForm_FormClosing; FormClosed += FinderForm_FormClosed;

            // Runs after every control and handler is set up. InitDesk receives five of the search
            // controls: query, search, typesButton, sourcePanel and Grid.
            BuildTypes(); ApplyGrid(); InitDesk(new Control[] { query, search, typesButton, sourcePanel, Grid });
        }
    }
}
