using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace MagicFinder
{
    public partial class FinderForm : Form
    {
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
        Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Resolves to System.Windows.Forms.Timer, the only Timer type in the imported namespaces.
        /// Its Tick runs on the UI thread, so handlers may touch controls directly. The later Timer
        /// fields are the same type.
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
        /// Starts at -1, which no DataGridView column index can equal, so at first it matches no
        /// column.
        /// </summary>
        int sortColumn = -1;
        bool sortAscending;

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
        /// Like the other readonly fields below without an initializer, this can be assigned only
        /// in a constructor and cannot be replaced after construction.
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
        readonly Timer reminderTimer;
        bool reminderOpen;
        DateTime reminderDeferredUntil;
        string[] suppliers;
        readonly Font sourceRegular;
        readonly Font sourceBold;
        readonly Font linkTileFont;
        readonly ToolTip linkTip;
        readonly ContextMenuStrip orderCopyMenu;
    }
}
