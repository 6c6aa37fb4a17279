/*
 * Drives each job of the main window end to end. Every test starts from Desk.Fresh and opens a
 * FinderForm on a DeskSnapshot, or a LicenseTestForm, then works its controls through Desk helpers
 * that reach members by name. It asserts on visible state, on files saved in the fresh folder and
 * on Local.Options. Dialogs that a job raises are answered by Desk.Answer scripts, listed in the
 * order the dialogs appear, and background work is awaited with Desk.Pump predicates. Several
 * tests open a second window to prove that state survived a save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using MagicFinder;
using Xunit;

namespace MagicFinder.Tests {
    /// <summary>One test for each job, driven through the main window as the program joins it.</summary>
    public class JobTests {
        /// <summary>
        /// Returns the whole launch log, or empty when the file is absent. Tests capture it before
        /// acting and then search only the text past that prefix, so launches from earlier steps
        /// can't satisfy an assertion.
        /// </summary>
        static string OpenLog() { return File.Exists("/tmp/magicdesk-open.log") ? File.ReadAllText("/tmp/magicdesk-open.log") : ""; }
        /// <summary>
        /// Text of the window's status label, found by member name through Desk.Get.
        /// </summary>
        static string Status(FinderForm f) { return Desk.Get<Label>(f, "status").Text; }

        [Fact]
        public void PlainStartMigratesIdentityAndGateRefuses() {
            // The identity is created first in a legacy folder. Local.Prepare must bring it to
            // LicenseIdentity.DefaultPath, so loading from the default path returns the same Id
            // instead of creating a new one.
            string dir = Desk.Fresh(), legacy = Path.Combine(dir, "legacy");
            string id = LicenseIdentity.LoadOrCreate(Path.Combine(legacy, "license-test.dat")).Id;
            Local.Prepare(legacy);
            Assert.Equal(id, LicenseIdentity.LoadOrCreate(LicenseIdentity.DefaultPath).Id);
            // Here the server doesn't accept the installation, so Gate.Start returns false. It
            // writes startup-diagnostic.txt with the check's 401 and a rejected status, and leaves
            // no file at Gate.PathName.
            Assert.False(Gate.Start());
            string report = File.ReadAllText(Path.Combine(dir, "startup-diagnostic.txt"));
            Assert.Contains("Check HTTP status: 401", report);
            Assert.Contains("Server status: rejected", report);
            Assert.False(File.Exists(Gate.PathName));
        }

        [Fact]
        public void LicenceDiagnosticEndsRejected() {
            Desk.Fresh();
            using (LicenseTestForm f = new LicenseTestForm()) {
                // The result arrives later, so the test pumps until a label starting with REJECTED
                // appears. The report still shows that registration itself answered 200, and the
                // save button is enabled afterwards.
                f.Show(); Desk.Button(f, "Register / check").PerformClick();
                Assert.True(Desk.Pump(() => Desk.Find<Label>(f, l => l.Text.StartsWith("REJECTED")) != null));
                Assert.Contains("Registration HTTP status: 200", Desk.Find<TextBox>(f, t => true).Text);
                Assert.True(Desk.Button(f, "Save report...").Enabled);
            }
        }

        [Fact]
        public void MainWindowPacksLicensedTabsAndOpensStartTab() {
            // StartTab is set before the window opens, and the snapshot turns links off. The links
            // tab button is hidden, notesTab moves to the left edge 426, and the window opens on
            // page 2, the notes page, with no search box.
            Desk.Fresh(); Local.Options.StartTab = 2;
            DeskSnapshot s = Desk.Snapshot(); s.desk.links = false;
            using (FinderForm f = Desk.Open(s)) {
                Assert.False(Desk.Get<Button>(f, "tabLinks").Visible);
                Assert.Equal(426, Desk.Get<Button>(f, "notesTab").Left);
                Assert.Equal(2, Desk.Get<int>(f, "page"));
                Assert.True(Desk.Get<Panel>(f, "notesPage").Visible);
                Assert.False(Desk.Get<TextBox>(f, "query").Visible);
            }
        }

        /// <summary>A database file list of paths under this test's folder, written as \\server\share paths.</summary>
        static string Database(string dir, params string[] names) {
            foreach (string n in names) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, n))); File.WriteAllText(Path.Combine(dir, n), n); }
            // Writes one UNC line per file, then a blank line and the first path again. The search
            // test expects two results, not three, so blank and repeated lines must be ignored
            // when the list is read.
            File.WriteAllLines(Path.Combine(dir, "db.txt"), names.Select(n => Desk.Unc(Path.Combine(dir, n))).Concat(new[] { "", Desk.Unc(Path.Combine(dir, names[0])) }));
            // The list is addressed through %CompanyRoot%, so pointing CompanyRoot at this folder
            // is what lets the returned path resolve.
            Local.Options.CompanyRoot = dir;
            return @"%CompanyRoot%\db.txt";
        }

        static FinderForm Searched(string dir, string term) {
            FinderForm f = Desk.Open(Desk.Snapshot(Database(dir, @"a/part-1.ard", @"b/part-2.mcam", @"c/part-3.pdf", @"d/other.ard")));
            Desk.Get<TextBox>(f, "query").Text = term;
            Desk.Get<Button>(f, "search").PerformClick();
            // Waits until the button reads Search again and the scan member is null, then hands
            // the open form to the caller, which disposes it.
            Desk.Pump(() => Desk.Get<Button>(f, "search").Text == "Search" && Desk.Get<Scan>(f, "scan") == null);
            return f;
        }

        [Fact]
        public void SearchFindsDatabaseFilesOfTheSelectedTypes() {
            string dir = Desk.Fresh();
            using (FinderForm f = Searched(dir, "part*")) {
                Assert.True(Desk.Get<CheckBox>(f, "database").Checked);
                // The default types are *.ard and *.mcam, as the preferences rule test shows. So
                // part* keeps part-1.ard and part-2.mcam, drops part-3.pdf by type and other.ard
                // by name, and the status reads 2 files found.
                Assert.Equal("2 files found", Status(f));
                Assert.Equal(new[] { "part-1.ard", "part-2.mcam" }, f.Rows.Select(r => r.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void FileTypesAreExclusiveAndRemembered() {
            string dir = Desk.Fresh();
            using (FinderForm f = Searched(dir, "part")) {
                CheckedListBox types = Desk.Get<CheckedListBox>(f, "types");
                // Checking * clears every other type and relabels the types button. Checking a
                // concrete type afterwards clears *.
                types.SetItemChecked(types.Items.IndexOf("*"), true);
                Assert.Equal(new[] { "*" }, types.CheckedItems.Cast<string>());
                Assert.Contains("All file types", Desk.Get<Button>(f, "typesButton").Text);
                types.SetItemChecked(types.Items.IndexOf("*.pdf"), true);
                types.SetItemChecked(types.Items.IndexOf("*.txt"), true);
                // CheckedItems follows the list's item order, so *.txt precedes *.pdf whatever
                // order they were clicked in.
                Assert.Equal(new[] { "*.txt", "*.pdf" }, types.CheckedItems.Cast<string>());
                // Checking the first folder source switches the database source off; only one of
                // the two stays on.
                Desk.Get<List<CheckBox>>(f, "folderChecks")[0].Checked = true;
                Assert.False(Desk.Get<CheckBox>(f, "database").Checked);
            }
            // A new window reads the saved state back: the same types, and the folder rather than
            // the database as source. Turning the database on again unchecks the folder and is
            // stored in Local.Options.UseDatabase.
            using (FinderForm f = Desk.Open(Desk.Snapshot(@"%CompanyRoot%\db.txt"))) {
                Assert.Equal(new[] { "*.txt", "*.pdf" }, Desk.Get<CheckedListBox>(f, "types").CheckedItems.Cast<string>());
                Assert.False(Desk.Get<CheckBox>(f, "database").Checked);
                Assert.True(Desk.Get<List<CheckBox>>(f, "folderChecks")[0].Checked);
                Desk.Get<CheckBox>(f, "database").Checked = true;
                Assert.False(Desk.Get<List<CheckBox>>(f, "folderChecks")[0].Checked);
                Assert.True(Local.Options.UseDatabase);
            }
        }

        [Fact]
        public void ResultsSortShowBadgesOpenAndCopy() {
            // The pdf option names a browser, and a saved Preferences selects only *. A search for
            // part therefore returns all three part files, the pdf included.
            string dir = Desk.Fresh(); Local.Options.Pdf = "Chrome";
            Preferences all = new Preferences(); all.FileTypes.ForEach(t => t.Selected = t.Pattern == "*"); all.Save();
            using (FinderForm f = Searched(dir, "part")) {
                DataGridView grid = f.Grid;
                // Row index -1 makes this a header click on column 2. The first click sorts by
                // name ascending, and the second reverses the order, putting part-3.pdf first.
                var header = new DataGridViewCellMouseEventArgs(2, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Desk.Call(grid, "OnColumnHeaderMouseClick", header);
                Assert.Equal(new[] { "part-1.ard", "part-2.mcam", "part-3.pdf" }, f.Rows.Select(r => r.Name));
                Desk.Call(grid, "OnColumnHeaderMouseClick", header);
                Assert.Equal("part-3.pdf", f.Rows[0].Name);
                // After the reversal, row 1 is part-2.mcam. Its column 1 cell holds a badge image,
                // and the tooltip for that cell names the program for the mcam type.
                Assert.IsType<Bitmap>(grid.Rows[1].Cells[1].Value);
                // These event args have only a non-public constructor, so one is built by
                // reflection with empty text for index pair 1, 1.
                var tip = (DataGridViewCellToolTipTextNeededEventArgs)typeof(DataGridViewCellToolTipTextNeededEventArgs).GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)[0].Invoke(new object[] { "", 1, 1 });
                Desk.Call(grid, "OnCellToolTipTextNeeded", tip);
                Assert.Equal("Mastercam", tip.ToolTipText);
                string before = OpenLog();
                // Clicks on cells 0 and 1 of row 0, part-3.pdf, must between them start the
                // browser for the pdf and run explorer.exe /select on its path.
                foreach (int column in new[] { 0, 1 })
                    Desk.Call(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(column, 0, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                Assert.True(Desk.Pump(() => OpenLog().Substring(before.Length).Contains("chrome.exe"), 5000), OpenLog());
                Assert.Contains("explorer.exe /select,", OpenLog().Substring(before.Length));
                Assert.Contains("part-3.pdf", OpenLog().Substring(before.Length));
                // With rows 0 and 1 selected, menu item 1 copies their paths one per line in row
                // order. Ctrl+C on the grid then copies the files and reports it in the status
                // label.
                grid.ClearSelection(); grid.Rows[0].Selected = true; grid.Rows[1].Selected = true;
                Desk.Get<ContextMenuStrip>(f, "menu").Items[1].PerformClick();
                Assert.Equal(f.Rows[0].Path + Environment.NewLine + f.Rows[1].Path, Clipboard.GetText());
                Desk.Call(grid, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
                Assert.Equal("Files copied to clipboard.", Status(f));
            }
        }

        [Fact]
        public void LinksPinOpenAddAndSurviveReload() {
            string dir = Desk.Fresh(); Local.Options.Web = "Chrome";
            using (FinderForm f = Desk.Open()) {
                Desk.Get<Button>(f, "tabLinks").PerformClick();
                FlowLayoutPanel tiles = Desk.Get<FlowLayoutPanel>(f, "tiles");
                // The first context item on the Intranet tile pins it, which puts a Favorites
                // group first in tiles; a plain click then opens the target in the browser.
                Desk.Button(tiles, "Intranet").ContextMenuStrip.Items[0].PerformClick();
                Assert.Equal("Favorites", tiles.Controls[0].Text);
                string before = OpenLog();
                Desk.Button(tiles, "Intranet").PerformClick();
                Assert.True(Desk.Pump(() => OpenLog().Substring(before.Length).Contains("chrome.exe https://intranet.example/"), 5000), OpenLog());
                // Fields 0 to 2 are category, name and target. The slash in Shop/Floor makes Floor
                // a subheading, so Floor appears among the tile texts beside the new Drawings
                // tile.
                using (Desk.Answer(("Add link", d => { Control[] b = Desk.Fields(d); b[0].Text = "Shop/Floor"; b[1].Text = "Drawings"; b[2].Text = @"\\srv\share\drawings"; }, "Save")))
                    Desk.Button(f, "Add link").PerformClick();
                Assert.NotNull(Desk.Button(tiles, "Drawings"));
                Assert.Contains("Floor", tiles.Controls.Cast<Control>().Select(c => c.Text));
            }
            // A second window reloads links.xml: the pin survives, Drawings is present, and the
            // category is stored whole as Shop/Floor.
            using (FinderForm f = Desk.Open()) {
                FlowLayoutPanel tiles = Desk.Get<FlowLayoutPanel>(f, "tiles");
                Assert.Equal("Favorites", tiles.Controls[0].Text);
                Assert.Equal("Shop/Floor", XElement.Load(Path.Combine(dir, "links.xml")).Element("link").Attribute("category").Value);
                Assert.NotNull(Desk.Button(tiles, "Drawings"));
            }
        }

        [Fact]
        public void CategoriesDialogAddsMovesAndHides() {
            Desk.Fresh();
            using (FinderForm f = Desk.Open()) {
                Desk.Get<Button>(f, "tabLinks").PerformClick();
                Func<Form, ListBox> list = d => Desk.Find<ListBox>(d, l => true);
                // Scripted in order: Add and save Jigs/Drills; select it and move it down; select
                // it and toggle it hidden; close.
                using (Desk.Answer(("Link categories", null, "Add"), ("Category / subcategory", d => Desk.Fields(d)[0].Text = "Jigs/Drills", "Save"),
                    ("Link categories", d => list(d).SelectedItem = "Jigs/Drills", "Move down"),
                    ("Link categories", d => list(d).SelectedItem = "Jigs/Drills", "Hide / show"), ("Link categories", null, "Close")))
                    Desk.Button(f, "Categories").PerformClick();
                // The new category ends second, after Websites, and is the only hidden one.
                Assert.Equal(new[] { "Websites", "Jigs/Drills" }, Local.Options.Categories.Take(2));
                Assert.Equal(new[] { "Jigs/Drills" }, Local.Options.Hidden);
                // A hidden category adds no heading to tiles, so its Drills subheading is absent.
                Assert.DoesNotContain("Drills", Desk.Get<FlowLayoutPanel>(f, "tiles").Controls.Cast<Control>().Select(c => c.Text));
            }
        }

        [Fact]
        public void ArrangeLinksReordersAndBreaksRows() {
            Desk.Fresh();
            DeskSnapshot s = Desk.Snapshot();
            s.desk.shortcuts = s.desk.shortcuts.Concat(new[] { new DeskLink { name = "Wiki", category = "Websites", target = "https://wiki.example/" } }).ToArray();
            using (FinderForm f = Desk.Open(s)) {
                Desk.Get<Button>(f, "tabLinks").PerformClick();
                // Selecting index 1, Wiki, and moving it up makes it first. Start new row flags
                // that placement, and Save stores the plan.
                using (Desk.Answer(("Arrange links", d => Desk.Find<ListBox>(d, l => true).SelectedIndex = 1, "Move up"),
                    ("Arrange links", null, "Start new row"), ("Arrange links", null, "Save")))
                    Desk.Button(f, "Arrange links").PerformClick();
                // The plan is kept under CATEGORY: plus the upper-cased category. Each placement
                // key is the link name, a newline and the target.
                List<LinkPlacement> plan = Local.Options.LinkLayouts["CATEGORY:WEBSITES"];
                Assert.Equal(new[] { "Wiki", "Intranet" }, plan.Select(p => p.Key.Split('\n')[0]));
                Assert.True(plan[0].NewRow);
                FlowLayoutPanel tiles = Desk.Get<FlowLayoutPanel>(f, "tiles");
                // Each row is its own FlowLayoutPanel inside tiles; flattening the rows gives the
                // displayed order.
                Assert.Equal(new[] { "Wiki", "Intranet" }, tiles.Controls.OfType<FlowLayoutPanel>().SelectMany(r => r.Controls.Cast<Control>()).Select(c => c.Text));
            }
        }

        [Fact]
        public void NotesSaveTasksAndRaiseReminders() {
            string dir = Desk.Fresh(), notes = Path.Combine(dir, "notes.xml");
            // Seeds one task of priority 5 whose reminder, in mode 1, fell due a minute ago and
            // has no ack attribute, so startup must raise the reminders box.
            File.WriteAllText(notes, new XElement("notes", new XElement("quick", ""), new XElement("task", new XAttribute("name", "Call supplier"),
                new XAttribute("heading", ""), new XAttribute("priority", 5), new XAttribute("added", DateTime.UtcNow.ToString("o")),
                new XAttribute("reminderMode", 1), new XAttribute("remind", DateTime.UtcNow.AddMinutes(-1).ToString("o")))).ToString());
            // The answer is installed before the window opens because the reminder box appears
            // during startup. Pressing OK must write ack="true" back to notes.xml.
            using (Desk.Answer(("Task reminders", null, "OK")))
            using (FinderForm f = Desk.Open()) {
                Assert.True(Desk.Pump(() => File.ReadAllText(notes).Contains("ack=\"true\"")));
                Desk.Get<Button>(f, "notesTab").PerformClick();
                Desk.Get<TextBox>(f, "scratch").Text = "Order more bits";
                // The new task has priority 9 and lists above the older priority-5 task.
                using (Desk.Answer(("Add task", d => { Desk.Fields(d)[0].Text = "Check stock"; Desk.Find<NumericUpDown>(d, n => true).Value = 9; }, "Save")))
                    Desk.Button(f, "Add task").PerformClick();
                ListView tasks = Desk.Get<ListView>(f, "tasks");
                Assert.Equal(new[] { "Check stock", "Call supplier" }, tasks.Items.Cast<ListViewItem>().Select(i => i.Text));
                // Done removes Call supplier. Waiting until the scratch text reaches notes.xml
                // ensures the save has been written before the file is loaded.
                tasks.Items[1].Selected = true; Desk.Button(f, "Done").PerformClick();
                Assert.True(Desk.Pump(() => File.ReadAllText(notes).Contains("Order more bits")));
                XElement saved = XElement.Load(notes);
                Assert.Equal(new[] { "Check stock" }, saved.Elements("task").Select(t => (string)t.Attribute("name")));
            }
        }

        static string[] Rows(ListView list) { return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray(); }
        /// <summary>
        /// First item with exactly this text; First throws when nothing matches, which fails the
        /// test at that step.
        /// </summary>
        static ListViewItem Row(ListView list, string text) { return list.Items.Cast<ListViewItem>().First(i => i.Text == text); }

        [Fact]
        public void OrdersAddEditOrderRestoreDeleteOpenAndCopy() {
            Desk.Fresh(); Local.Options.Web = "Chrome";
            using (FinderForm f = Desk.Open()) {
                Desk.Get<Button>(f, "orderTab").PerformClick();
                ListView orders = Desk.Get<ListView>(f, "orders");
                Panel page = Desk.Get<Panel>(f, "ordersPage");
                // Every check waits for orderBusy to clear as well as for the expected rows, so it
                // never reads a list that is still being reloaded.
                Func<bool> idle = () => !Desk.Get<bool>(f, "orderBusy");
                Assert.True(Desk.Pump(idle));
                // Fields 0, 1, 2, 4 and 5 are supplier, item, part number, quantity and link;
                // field 3 is left empty.
                using (Desk.Answer(("New item", d => { Control[] b = Desk.Fields(d); b[0].Text = "Acme"; b[1].Text = "Drill 6mm"; b[2].Text = "D-6"; b[4].Text = "3"; b[5].Text = "https://shop.example/d6"; }, "Save"))) {
                    Desk.Button(page, "Add").PerformClick();
                    // A supplier heading row precedes its items, so one item gives two rows.
                    Assert.True(Desk.Pump(() => Rows(orders).SequenceEqual(new[] { "Acme", "Drill 6mm" }) && idle()));
                }
                // Item cells are the name, a link marker because a link was given, the part
                // number, the empty field 3 and the quantity. Column 6 has width 0, so it stays
                // hidden.
                Assert.Equal(new[] { "Drill 6mm", "↗", "D-6", "", "3" }, Row(orders, "Drill 6mm").SubItems.Cast<ListViewItem.ListViewSubItem>().Take(5).Select(x => x.Text));
                Assert.Equal(0, orders.Columns[6].Width);
                Row(orders, "Drill 6mm").Selected = true;
                // Changing the quantity to 5 replaces the row in place, so the count stays at two.
                using (Desk.Answer(("Edit item", d => Desk.Fields(d)[4].Text = "5", "Save"))) {
                    Desk.Button(page, "Edit").PerformClick();
                    Assert.True(Desk.Pump(() => orders.Items.Count == 2 && Row(orders, "Drill 6mm").SubItems[4].Text == "5" && idle()));
                }
                // Releasing the right button over the part-number cell opens a copy menu for that
                // cell, and its first item copies D-6. A left click on the marker cell opens the
                // link.
                Rectangle part = Row(orders, "Drill 6mm").SubItems[2].Bounds;
                Desk.Call(orders, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, part.X + 5, part.Y + 5, 0));
                Desk.Get<ContextMenuStrip>(f, "orderCopyMenu").Items[0].PerformClick();
                Assert.Equal("D-6", Clipboard.GetText());
                string before = OpenLog();
                Rectangle link = Row(orders, "Drill 6mm").SubItems[1].Bounds;
                Desk.Call(orders, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, link.X + 5, link.Y + 5, 0));
                Assert.True(Desk.Pump(() => OpenLog().Substring(before.Length).Contains("chrome.exe https://shop.example/d6"), 5000));
                // Ordered removes the item from the open list; the history view shows it with
                // column 7 filled. Restore sends it back to the open list.
                Row(orders, "Drill 6mm").Selected = true; Desk.Button(page, "Ordered").PerformClick();
                Assert.True(Desk.Pump(() => orders.Items.Count == 0 && idle()));
                CheckBox history = Desk.Get<CheckBox>(f, "history");
                history.Checked = true;
                Assert.True(Desk.Pump(() => Rows(orders).Contains("Drill 6mm") && idle()));
                Assert.NotEqual("", Row(orders, "Drill 6mm").SubItems[7].Text);
                Row(orders, "Drill 6mm").Selected = true; Desk.Button(page, "Restore").PerformClick();
                Assert.True(Desk.Pump(() => orders.Items.Count == 0 && idle()));
                history.Checked = false;
                Assert.True(Desk.Pump(() => Rows(orders).Contains("Drill 6mm") && idle()));
                Row(orders, "Drill 6mm").Selected = true;
                // Delete asks for confirmation in a To Order box, and Yes removes the item.
                using (Desk.Answer(("To Order", null, "Yes"))) {
                    Desk.Button(page, "Delete").PerformClick();
                    Assert.True(Desk.Pump(() => orders.Items.Count == 0 && idle()));
                }
            }
        }

        [Fact]
        public void OrdersPageRefuseStaleEditsAndShareSuppliers() {
            Desk.Fresh(); DeskSnapshot s = Desk.Snapshot();
            // post calls the private static OrderRequest directly for the snapshot's team and
            // parses the JSON reply, so the test can act as a second client.
            Func<string, Dictionary<string, object>, Dictionary<string, object>> post = (op, v) => {
                v["op"] = op; v["team"] = s.desk.team;
                return Gate.J().Deserialize<Dictionary<string, object>>((string)Desk.Static("OrderRequest", v));
            };
            // There are 26 items for one supplier. Page one shows the heading and 25 items, 26
            // rows, with Previous disabled. Next shows the heading and Part 25, after which Next
            // is disabled.
            for (int i = 0; i < 26; i++) post("add", new Dictionary<string, object> { { "supplier", "Acme" }, { "item", "Part " + i }, { "quantity", "1" } });
            using (FinderForm f = Desk.Open(s)) {
                Desk.Get<Button>(f, "orderTab").PerformClick();
                ListView orders = Desk.Get<ListView>(f, "orders");
                Panel page = Desk.Get<Panel>(f, "ordersPage");
                Func<bool> idle = () => !Desk.Get<bool>(f, "orderBusy");
                Assert.True(Desk.Pump(idle));
                Assert.True(Desk.Pump(() => orders.Items.Count == 26 && idle()));
                Assert.False(Desk.Button(page, "Previous").Enabled);
                Desk.Button(page, "Next").PerformClick();
                Assert.True(Desk.Pump(() => Rows(orders).SequenceEqual(new[] { "Acme", "Part 25" }) && idle()));
                Assert.False(Desk.Button(page, "Next").Enabled);
                OrderItem item = (OrderItem)Row(orders, "Part 25").Tag;
                // An outside edit made with the current version makes the window's copy stale. The
                // window's own edit to 2 must then be refused with a message, and the row reloaded
                // showing 7.
                post("edit", new Dictionary<string, object> { { "id", item.id }, { "version", item.version }, { "supplier", "Acme" }, { "item", "Part 25" }, { "quantity", "7" } });
                Row(orders, "Part 25").Selected = true;
                string message = null;
                using (Desk.Answer(("Edit item", d => Desk.Fields(d)[4].Text = "2", "Save"), ("To Order", d => message = Desk.Get<string>(d, "msgbox_text"), "OK"))) {
                    Desk.Button(page, "Edit").PerformClick();
                    Assert.True(Desk.Pump(() => message != null && idle() && Row(orders, "Part 25").SubItems[4].Text == "7"));
                }
                Assert.Contains("changed by someone else", message);
                // The dialog title carries the team. Adding a supplier must update the window's
                // suppliers list, leave only the main form open after Close, and appear in a
                // direct suppliers query.
                string title = "Shared suppliers · " + s.desk.team;
                using (Desk.Answer((title, d => Desk.Find<TextBox>(d, t => true).Text = "Bosch", "Add"),
                    (title, d => Assert.Contains("Bosch", Desk.Find<ListBox>(d, l => true).Items.Cast<string>()), "Close"))) {
                    Desk.Button(page, "Suppliers").PerformClick();
                    Assert.True(Desk.Pump(() => idle() && Desk.Get<string[]>(f, "suppliers")?.Contains("Bosch") == true && Application.OpenForms.Count == 1));
                }
                Assert.Equal(new object[] { "Bosch" }, ((System.Collections.IEnumerable)post("suppliers", new Dictionary<string, object>())["items"]).Cast<object>());
            }
        }

        [Fact]
        public void SettingsSaveThemeScopeAndStartTab() {
            Desk.Fresh();
            using (FinderForm f = Desk.Open()) {
                // The fields are theme, search scope and start tab by page name. Index 1 turns
                // SearchFullPath on, To Order is tab 3, and the Light theme recolours the window
                // at once.
                using (Desk.Answer(("Settings", d => { Control[] b = Desk.Fields(d); b[0].Text = "Light"; ((ComboBox)b[1]).SelectedIndex = 1; b[2].Text = "To Order"; }, "Save")))
                    Desk.Get<Button>(f, "settings").PerformClick();
                Assert.Equal("Light", Preferences.Load("").Theme);
                Assert.True(Preferences.Load("").SearchFullPath);
                Assert.Equal(3, Local.Options.StartTab);
                Assert.Equal(ColorTranslator.FromHtml("#F0F2F5"), f.BackColor);
            }
        }

        [Fact]
        public void BackupsSaveToFileAndServerAndRestore() {
            string dir = Desk.Fresh(), file = Path.Combine(dir, "mine.magicdesk"), links = Path.Combine(dir, "links.xml");
            string saved = new XElement("links", new XElement("link", new XAttribute("category", ""), new XAttribute("name", "Drawings"), new XAttribute("target", @"\\srv\share\d"))).ToString();
            File.WriteAllText(links, saved);
            using (FinderForm f = Desk.Open()) {
                // Scripted: open Backups from Settings, save to mine.magicdesk and confirm, then
                // save to the server, confirm and acknowledge. The box must then show a recorded
                // last backup before both dialogs close.
                using (Desk.Answer(("Settings", null, "Backups..."), ("Backups", null, "Save to file..."),
                    ("Save As", d => Desk.Find<ComboBox>(d, c => c.Text.EndsWith(".magicdesk")).Text = file, "Save"), ("Backup", null, "OK"),
                    ("Backups", null, "Save to server"), ("Backup", null, "Yes"), ("Backup", null, "OK"),
                    ("Backups", d => Assert.DoesNotContain("not recorded", Desk.Find<Label>(d, l => l.Text.StartsWith("Last")).Text), "Close"), ("Settings", null, "Cancel")))
                    Desk.Get<Button>(f, "settings").PerformClick();
                // links.xml is overwritten and restored from the file, then deleted and restored
                // from the server's copy. Each restore must return the saved text exactly, and the
                // replaced content is kept under a BeforeRestore- folder.
                File.WriteAllText(links, "<links />");
                FinderForm.RestorePersonalData(FinderForm.ReadBackupFile(file));
                Assert.Equal(saved, File.ReadAllText(links));
                File.Delete(links);
                FinderForm.RestorePersonalData((Dictionary<string, object>)Local.Request("api/backup", new Dictionary<string, object> { { "op", "get" } })["files"]);
                Assert.Equal(saved, File.ReadAllText(links));
                Assert.Contains(Directory.GetFiles(dir, "links.xml", SearchOption.AllDirectories), p => p.Contains("BeforeRestore-") && File.ReadAllText(p) == "<links />");
            }
        }

        [Fact]
        public void DiagnosticsSavesCompanyRootChecksLocationsAndSavesReport() {
            string dir = Desk.Fresh(), report = Path.Combine(dir, "report.txt"), located = null, denied, refused = null;
            File.WriteAllText(Path.Combine(dir, "db.txt"), "");
            // A folder under a report's name: writing there is refused with UnauthorizedAccessException.
            Directory.CreateDirectory(denied = Path.Combine(dir, "denied.txt"));
            // Scripted: save the test folder as company root, check locations, save a report to
            // report.txt, then try the folder named denied.txt. The refusal box has an empty title
            // and its text is captured.
            using (FinderForm f = Desk.Open(Desk.Snapshot(@"%CompanyRoot%\db.txt")))
            using (Desk.Answer(("Magic Desk diagnostics", d => Desk.Find<TextBox>(d, t => !t.Multiline).Text = dir, "Save location"), ("Diagnostics", null, "OK"),
                ("Magic Desk diagnostics", null, "Check locations"), ("Locations", d => located = Desk.Get<string>(d, "msgbox_text"), "OK"),
                ("Magic Desk diagnostics", null, "Save report..."), ("Save As", d => Desk.Find<ComboBox>(d, c => c.Text.EndsWith(".txt")).Text = report, "Save"),
                ("Magic Desk diagnostics", null, "Save report..."), ("Save As", d => Desk.Find<ComboBox>(d, c => c.Text.EndsWith(".txt")).Text = denied, "Save"),
                ("", d => refused = Desk.Get<string>(d, "msgbox_text"), "OK"), ("Magic Desk diagnostics", null, "Close"))) {
                Desk.Call(f, "Diagnostics");
                Assert.Equal(dir, Local.Options.CompanyRoot);
                // The summary starts with the database result, and Projects, which doesn't resolve
                // here, is reported Unavailable.
                Assert.StartsWith("Database: OK", located);
                Assert.Contains("Projects: Unavailable", located);
                Assert.Contains("status: active", File.ReadAllText(report));
                Assert.Contains("denied", refused);
            }
        }

        [Fact]
        public void RefreshAppliesTheServersRefusalAndActivityIsPinged() {
            string dir = Desk.Fresh();
            using (FinderForm f = Desk.Open()) {
                Assert.True(Desk.Pump(() => File.Exists(Path.Combine(dir, "last-active.txt"))));
                // Ctrl+Shift+R asks the server again. It refuses here, so the window hides its
                // tabs, sets page to -1, hides the search box and keeps the rejection in
                // lastReport.
                Desk.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.R));
                Assert.True(Desk.Pump(() => !Desk.Get<Button>(f, "tabSearch").Visible));
                Assert.Equal(-1, Desk.Get<int>(f, "page"));
                Assert.False(Desk.Get<TextBox>(f, "query").Visible);
                Assert.Contains("Server status: rejected", Desk.Get<string>(f, "lastReport"));
            }
        }
    }
}
