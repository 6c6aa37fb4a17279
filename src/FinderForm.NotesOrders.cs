using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MagicFinder
{
    public partial class FinderForm
    {
        /// <summary>
        /// Shows a modal dialog with one input per label and returns the entered values in label
        /// order, or null on cancel; defaults must have at least as many entries as labels. Height
        /// is 70 plus 62 per label, plus 50 more when a Description field exists, since that row
        /// advances 112 instead of 62; three labels including Description give 70 + 186 + 50 = 306.
        /// </summary>
        string[] EditFields(string caption, string[] labels, string[] defaults)
        {
            Form d = new Form { Text = caption, ClientSize = new Size(560, 70 + labels.Length * 62 + (labels.Contains("Description") ? 50 : 0)), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            try
            {
                List<Control> fields = new List<Control>(); int y = 12;
                for (int i = 0; i < labels.Length; i++)
                {
                    string n = labels[i];
                    d.Controls.Add(new Label { Text = n, Left = 12, Top = y, AutoSize = true });
                    // Priority gets a 1–10 spinner, so its default must parse as a decimal within
                    // that range or setting Value throws; every other label starts as a text box.
                    Control c = n == "Priority" ? (Control)new NumericUpDown { Minimum = 1, Maximum = 10, Value = decimal.Parse(defaults[i]) } : new TextBox { Text = defaults[i], Multiline = n == "Description", ScrollBars = n == "Description" ? ScrollBars.Vertical : ScrollBars.None };
                    c.SetBounds(12, y + 21, 530, n == "Description" ? 76 : 27); y += n == "Description" ? 112 : 62;
                    if (n == "Supplier") 
                    {
                        ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, Bounds = c.Bounds };
                        // The text box made above is disposed and replaced by a combo box that
                        // takes over its bounds and is filled from suppliers.
                        combo.Items.AddRange(suppliers); combo.Text = defaults[i]; c.Dispose(); c = combo;
                    }
                    // The cast holds because Part No. is neither Priority nor Supplier, so it is
                    // still a text box here.
                    if (n == "Part No.") ((TextBox)c).MaxLength = 160;
                    fields.Add(c); d.Controls.Add(c);
                }
                Button ok = Btn("Save", delegate
                {
                    // The index passed to Where lines up with labels because fields were added in
                    // label order; every field except Description, Heading, Link and Part No. must
                    // be non-blank before the dialog closes with OK.
                    if (fields.Where(delegate(Control f, int i) { return labels[i] != "Description" && labels[i] != "Heading" && labels[i] != "Link" && labels[i] != "Part No."; }).Any(delegate(Control f) { return string.IsNullOrWhiteSpace(f.Text); })) { MessageBox.Show(d, "Complete the required fields."); return; }
                    d.DialogResult = DialogResult.OK;
                }, 110); ok.SetBounds(318, y, 108, 34);
                Button cancel = Btn("Cancel", delegate { d.Close(); }, 110); cancel.SetBounds(434, y, 108, 34);
                d.Controls.AddRange(new Control[] { ok, cancel }); d.AcceptButton = ok; d.CancelButton = cancel; ApplyTheme(d);
                // The return value is built before the finally block disposes the dialog, so the
                // controls are still readable; spinner values are returned as their number text
                // and text fields are trimmed.
                return d.ShowDialog(this) == DialogResult.OK ? fields.Select(delegate(Control f) { return f is NumericUpDown ? ((NumericUpDown)f).Value.ToString() : f.Text.Trim(); }).ToArray() : null;
            }
            finally { d.Dispose(); }
        }
        /// <summary>
        /// The page has four rows: a 36 px heading, the scratch box at 33%, a 40 px label, and the
        /// task list at 67%.
        /// </summary>
        void InitNotes()
        {
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 33)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 67));
            page.Controls.Add(new Label { Text = "Quick note · autosaved", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 0, 0);
            page.Controls.Add(scratch, 0, 1); page.Controls.Add(new Label { Text = "To do", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 0, 2); page.Controls.Add(tasks, 0, 3); notesPage.Controls.Add(page);
            var toolbar = Bar(notesPage); sorting.Items.AddRange(new object[] { "Highest priority", "Newest first", "Oldest first" }); sorting.SelectedIndex = 0;
            toolbar.Controls.AddRange(new Control[] { Btn("Add task", delegate { TaskEdit(false); }, 110), Btn("Edit", delegate { TaskEdit(true); }, 110), Btn("Done", delegate { var t = SelectedTask(); if (t != null) { todos.Remove(t); noteDirty = true; SaveNotes(); ListTasks(); } }, 110), sorting });
            tasks.DoubleClick += delegate { TaskEdit(true); }; sorting.SelectedIndexChanged += delegate { ListTasks(); };
            // Loading happens before the TextChanged handler is attached, so filling scratch here
            // does not mark the notes dirty. On any load error the page is disabled and noteError
            // makes SaveNotes skip writing, leaving the existing file untouched.
            try { string path = Path.Combine(DeskFiles.Root, "notes.xml"); if (File.Exists(path)) { var x = XElement.Load(path); scratch.Text = (string)x.Element("quick") ?? ""; todos = x.Elements("task").ToList(); } ListTasks(); }
            catch { noteError = true; notesPage.Enabled = false; status.Text = "Cannot load notes. Original file preserved."; }
            // Each keystroke restarts the timer, so a save only happens once typing pauses for a
            // full interval.
            scratch.TextChanged += delegate { noteDirty = true; autosave.Stop(); autosave.Start(); };
            autosave.Tick += delegate { autosave.Stop(); SaveNotes(); };
            // A failed save on closing asks the user; anything but Yes cancels the close.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!SaveNotes() && MessageBox.Show(this, "Could not save notes. Close anyway?", "Magic Desk", MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true; };
        }
        /// <summary>
        /// Returns true when nothing needs writing or the write succeeded. On failure noteDirty
        /// stays set, so a later tick or the closing check tries again, and false lets the closing
        /// handler ask the user.
        /// </summary>
        bool SaveNotes()
        {
            if (noteError || !noteDirty) return true;
            try { DeskFiles.Store("notes.xml", Encoding.UTF8.GetBytes(new XElement("notes", new XElement("quick", scratch.Text), todos).ToString())); noteDirty = false; return true; }
            catch (Exception e) { status.Text = "Could not save notes: " + e.Message; return false; }
        }
        XElement SelectedTask() { return tasks.SelectedItems.Count == 0 ? null : (XElement)tasks.SelectedItems[0].Tag; }
        /// <summary>
        /// Sort choice 0 orders by the numeric priority attribute and then by added, newest first;
        /// 1 is added descending and 2 added ascending. The added ordering compares the attribute
        /// text, not parsed dates.
        /// </summary>
        void ListTasks()
        {
            tasks.Items.Clear(); IOrderedEnumerable<XElement> byDate = todos.OrderByDescending(delegate(XElement t) { return (string)t.Attribute("added"); });
            // A task without a priority attribute makes the int cast throw here when sorting by
            // priority.
            foreach (XElement task in sorting.SelectedIndex == 0 ? todos.OrderByDescending(delegate(XElement t) { return (int)t.Attribute("priority"); }).ThenByDescending(delegate(XElement t) { return (string)t.Attribute("added"); }) : sorting.SelectedIndex == 1 ? byDate : todos.OrderBy(delegate(XElement t) { return (string)t.Attribute("added"); }))
            { var row = new ListViewItem(new[] { (string)task.Attribute("name"), ((DateTime)task.Attribute("added")).ToLocalTime().ToString("g"), (string)task.Attribute("priority"), (string)task.Attribute("heading"), TaskDueText(task) }); row.Tag = task; tasks.Items.Add(row); }
        }
        /// <summary>
        /// Paging moves in steps of 25. Previous clamps at 0, and Next only moves when more is set;
        /// both do nothing while orderBusy is set.
        /// </summary>
        void InitOrders()
        {
            orders.Columns[1].Width = 40; orders.ShowGroups = false; ordersPage.Controls.Add(orders); var toolbar = Bar(ordersPage); toolbar.Height = 84; toolbar.WrapContents = true;
            addOrder = Btn("Add", delegate { ChangeOrder("add"); }, 84); editOrder = Btn("Edit", delegate { ChangeOrder("edit"); }, 65); doneOrder = Btn("Ordered", delegate { ChangeOrder(history.Checked ? "restore" : "ordered"); }, 82); deleteOrder = Btn("Delete", delegate { ChangeOrder("delete"); }, 72); backOrder = Btn("Previous", delegate { if (!orderBusy) { offset = Math.Max(0, offset - 25); ReadOrders(); } }, 75); nextOrder = Btn("Next", delegate { if (!orderBusy && more) { offset += 25; ReadOrders(); } }, 66);
            // The flow break after Suppliers puts the history checkbox on a second toolbar row,
            // which is why the toolbar is 84 px high and wraps.
            toolbar.Controls.AddRange(new Control[] { addOrder, editOrder, doneOrder, deleteOrder, Btn("Refresh", delegate { ReadOrders(); }, 75), backOrder, nextOrder, Btn("Suppliers", delegate { ManageSuppliers(); }, 95) }); toolbar.SetFlowBreak(toolbar.Controls[toolbar.Controls.Count - 1], true);
            history.Margin = new Padding(3, 6, 3, 3); toolbar.Controls.Add(history);
            // The layout is saved before LoadOrderLayout changes orderLayout, so the widths go
            // under the view being left. Paging restarts at offset 0 and generation is incremented
            // before the new view is read.
            history.CheckedChanged += delegate { SaveOrderLayout(); offset = 0; generation++; orderBusy = false; orders.Items.Clear(); OrderButtons(); LoadOrderLayout(); ReadOrders(); };
            orders.MouseClick += OrderClick; orders.MouseUp += OrderCopy;
            // The poll only reads orders while page equals 3.
            poll.Tick += delegate { if (page == 3) ReadOrders(); }; poll.Start();
        }
        /// <summary>
        /// Unchecking history here raises CheckedChanged when it was checked, which runs the
        /// history handler above, including its ReadOrders call.
        /// </summary>
        void ResetOrders()
        {
            generation++; orderBusy = false; more = false; offset = 0; orders.Items.Clear(); orders.Groups.Clear(); history.Checked = false; OrderButtons();
        }
        void OrderButtons()
        {
            // The history checkbox appears only for a managed desk whose snapshot enables both
            // order and history. While history is being viewed, the Ordered button is relabelled
            // Restore, matching the restore operation it then sends.
            bool visible = Managed && snapshot.desk.order && snapshot.desk.history; history.Visible = visible; bool viewing = visible && history.Checked; doneOrder.Text = viewing ? "Restore" : "Ordered";
            addOrder.Visible = editOrder.Visible = deleteOrder.Visible = true;
            foreach (Control control in new Control[] { history, addOrder, editOrder, doneOrder, deleteOrder }) control.Enabled = !orderBusy;
            // Add, Edit and Delete are disabled while history is viewed as well as while a request
            // is busy.
            addOrder.Enabled = editOrder.Enabled = deleteOrder.Enabled = !viewing && !orderBusy;
            backOrder.Enabled = !orderBusy && offset > 0; nextOrder.Enabled = !orderBusy && more;
        }
        /// <summary>
        /// Builds the request for the api/orders route with Local.Request and returns it serialized
        /// through Gate.J().
        /// </summary>
        static string OrderRequest(Dictionary<string, object> v) { return Gate.J().Serialize(Local.Request("api/orders", v)); }
        static Dictionary<string, object> Obj(string key, object value) { return new Dictionary<string, object> { { key, value } }; }
        /// <summary>
        /// Adds the operation, the desk's team and the configuration version the caller saw to data
        /// and posts it to the orders route.
        /// </summary>
        string PostVerified(string op, int version, Dictionary<string, object> data) { data["op"] = op; data["team"] = snapshot.desk.team; data["configVersion"] = version; return OrderRequest(data); }
        /// <summary>
        /// Skipped while switching is set, so the checkbox changes RestoreSources makes do not
        /// overwrite the saved options halfway through. Save failures are only logged.
        /// </summary>
        void SaveSourceSelection()
        {
            if (switching) return;
            Local.Options.UseDatabase = database.Checked; Local.Options.SelectedFolders = folderChecks.Where(c => c.Checked).Select(c => ((FolderSource)c.Tag).Name).ToArray();
            try { Local.Save(); }
            catch (Exception e) { DiagnosticLog.Error("source_selection", e); }
        }
        /// <summary>
        /// The database and folder boxes are restored as alternatives. The database is checked only
        /// if it was saved and is enabled, and folders are checked only when it is not. Folder
        /// names match case-insensitively.
        /// </summary>
        void RestoreSources()
        {
            if (!Managed) return; switching = true;
            try
            {
                HashSet<string> selected = new HashSet<string>(Local.Options.SelectedFolders ?? new string[0], StringComparer.OrdinalIgnoreCase);
                database.Checked = Local.Options.UseDatabase && database.Enabled;
                foreach (CheckBox check in folderChecks) check.Checked = !database.Checked && selected.Contains(((FolderSource)check.Tag).Name);
                // If nothing ended up checked, the first folder is chosen; with no folders, the
                // database is used if enabled. For example, a saved database choice with the
                // database disabled and no saved folder still present falls back to the first
                // folder.
                if (!database.Checked && !folderChecks.Any(c => c.Checked)) { if (folderChecks.Count > 0) folderChecks[0].Checked = true; else database.Checked = database.Enabled; }
            }
            finally { switching = false; }
            SetSourceTypes();
        }
        void InitHandlers()
        {
            // KeyPreview lets the form see Ctrl+Shift+R before the focused control, and the key is
            // suppressed after triggering a refresh.
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Control && e.Shift && e.KeyCode == Keys.R) { e.Handled = e.SuppressKeyPress = true; RefreshDesk(true); } };
            // Migration runs before any layout is installed and read.
            MigrateOrderLayouts();
            InstallLayout(tasks, "tasks");
            InstallLayout(orders, "orders");
            // Runs after InstallLayout so the orders list ends up with the layout of its current
            // view and the fixed widths for columns 6 and 7.
            LoadOrderLayout();
            FormClosing += delegate { SaveLayout(tasks, "tasks"); SaveOrderLayout(); };
            FormClosed += delegate { activeTimer.Dispose(); categoryHeadingFont.Dispose(); subcategoryFont.Dispose(); supplierFont.Dispose(); sourceRegular.Dispose(); sourceBold.Dispose(); linkTileFont.Dispose(); linkTip.Dispose(); orderCopyMenu.Dispose(); };
            activeTimer.Tick += delegate { PingActive(); }; activeTimer.Start(); InitReminders(); linksPage.Resize += delegate { ReloadLinks(); };
        }
        /// <summary>
        /// Throws IOException for targets DeskFiles.Target rejects. Web links use the Web option
        /// and .pdf files the Pdf option; other targets use the system default.
        /// </summary>
        void OpenTarget(string target)
        {
            if (!DeskFiles.Target(target)) throw new IOException("Invalid target.");
            bool web = target.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            string choice = web ? Local.Options.Web : Path.GetExtension(target).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? Local.Options.Pdf : "System default";
            string app = Local.App(choice);
            // With no configured application, the shell opens the target directly.
            if (app == null) { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return; }
            // The target is passed as one quoted argument, so an embedded quote or control
            // character would break that argument and is rejected.
            if (target.Contains("\"") || target.Any(char.IsControl)) throw new IOException("Invalid target.");
            Process.Start(new ProcessStartInfo(app, "\"" + target + "\"") { UseShellExecute = true });
        }
        /// <summary>
        /// The layout is applied before the handlers are attached. The orders list saves under
        /// orderLayout, its current view name, instead of the fixed name.
        /// </summary>
        void InstallLayout(ListView v, string name)
        {
            LoadLayout(v, name);
            v.ColumnWidthChanged += delegate { if (!layoutLoading) SaveLayout(v, v == orders ? orderLayout : name); };
            // ColumnReordered fires before the new DisplayIndex values are applied, so the save is
            // posted to run afterwards, and only once a window handle exists.
            v.ColumnReordered += delegate { if (!layoutLoading && IsHandleCreated) BeginInvoke((Action)delegate { SaveLayout(v, v == orders ? orderLayout : name); }); };
        }
        void SaveLayout(ListView v, string name)
        {
            if (layoutLoading) return;
            // Widths and display positions are stored per column index.
            Local.Options.Views[name] = new ColumnLayout { Widths = v.Columns.Cast<ColumnHeader>().Select(c => c.Width).ToArray(), Order = v.Columns.Cast<ColumnHeader>().Select(c => c.DisplayIndex).ToArray() };
            try { Local.Save(); }
            catch (Exception e) { DiagnosticLog.Error("layout_save", e); }
        }
        void LoadLayout(ListView v, string name)
        {
            layoutLoading = true;
            try
            {
                ColumnLayout layout;
                // A stored layout is applied only if both arrays match the column count and Order
                // is a permutation of 0..n-1. For three columns, [2,0,1] is accepted while [0,0,2]
                // is ignored. Widths are clamped to 0–2000.
                if (Local.Options.Views.TryGetValue(name, out layout) && layout.Widths != null && layout.Order != null && layout.Widths.Length == v.Columns.Count && layout.Order.Length == v.Columns.Count && layout.Order.OrderBy(x => x).SequenceEqual(Enumerable.Range(0, v.Columns.Count))) for (int i = 0; i < v.Columns.Count; i++) { v.Columns[i].Width = Math.Max(0, Math.Min(2000, layout.Widths[i])); v.Columns[i].DisplayIndex = layout.Order[i]; }
            }
            finally { layoutLoading = false; }
        }
        void SaveOrderLayout() { SaveLayout(orders, orderLayout); }
        void LoadOrderLayout()
        {
            // The history and active views keep separate stored layouts.
            orderLayout = history.Checked ? "history" : "orders";
            LoadLayout(orders, orderLayout);
            layoutLoading = true;
            // Columns 6 and 7 (ordered by and ordered time) are hidden in the active view. In history
            // they get 130 and 155 if the stored layout had them at zero. layoutLoading stops
            // these forced widths from being saved by the width-changed handler.
            try { if (!history.Checked) { orders.Columns[6].Width = 0; orders.Columns[7].Width = 0; } else { if (orders.Columns[6].Width == 0) orders.Columns[6].Width = 130; if (orders.Columns[7].Width == 0) orders.Columns[7].Width = 155; } }
            finally { layoutLoading = false; }
        }
        /// <summary>
        /// Parses the text as UTC in the invariant culture and converts it to the GMT Standard Time
        /// zone, formatted as dd/MM/yyyy HH:mm. Null or empty input gives "", and text that does
        /// not parse is returned unchanged.
        /// </summary>
        static string London(string s) { if (string.IsNullOrEmpty(s)) return ""; DateTime d; return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out d) ? TimeZoneInfo.ConvertTimeFromUtc(d, TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time")).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : s; }
        /// <summary>
        /// Only left clicks on sub-item 1 of a row with a link open anything; open errors are shown
        /// in a message box instead of thrown.
        /// </summary>
        void OrderClick(object sender, MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; ListViewHitTestInfo h = orders.HitTest(e.Location); if (h.Item == null || h.SubItem == null || h.Item.SubItems.IndexOf(h.SubItem) != 1) return; OrderItem o = h.Item.Tag as OrderItem; if (o == null || string.IsNullOrEmpty(o.link)) return; try { OpenTarget(Local.Resolve(o.link)); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Open link"); } }
        /// <summary>
        /// A category is hidden when it equals a hidden entry or lies beneath one: hiding Tools
        /// hides Tools and Tools/Drills but not Toolshed.
        /// </summary>
        bool CategoryVisible(string cat) { return !Local.Options.Hidden.Any(x => cat.Equals(x, StringComparison.OrdinalIgnoreCase) || cat.StartsWith(x + "/", StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// A null category is written as an empty attribute. Store errors are not caught here and
        /// reach the caller.
        /// </summary>
        void SavePersonal() { DeskFiles.Store("links.xml", Encoding.UTF8.GetBytes(new XElement("links", personal.Select(l => new XElement("link", new XAttribute("name", l.name), new XAttribute("target", l.target), new XAttribute("category", l.category ?? ""))) ).ToString())); }
    }
}
