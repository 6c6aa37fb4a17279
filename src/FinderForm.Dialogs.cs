/*
 * Builds the modal dialogs of the finder window for link categories, settings and diagnostics, and
 * holds helpers for reminders, source toggles, backup validation, favorites and link rows. Each
 * dialog is created inside a using block, gets a button bar from Bar and Btn, is themed with
 * ApplyTheme and is shown with ShowDialog(this). Button handlers write to Local.Options, persist
 * with Local.Save and then refresh the main window through calls such as ReloadLinks or
 * RebuildSources. The categories dialog also keeps personal links and extraCategories in line with
 * the edited names. ValidateBackup checks backup contents before they are used and rewrites
 * ui.json in place.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MagicFinder {
    public partial class FinderForm : Form {
        /// <summary>
        /// Reminders are shown on every timer tick. On Shown, BeginInvoke posts ShowReminders to
        /// the message queue so it runs after the window is on screen. The timer is disposed when
        /// the form closes.
        /// </summary>
        private void InitReminders() {
            reminderTimer.Tick += delegate { ShowReminders(); };
            reminderTimer.Start();
            Shown += delegate { BeginInvoke(new Action(ShowReminders)); };
            FormClosed += delegate { reminderTimer.Dispose(); };
        }
        /// <summary>
        /// Turns the checkbox into a flat toggle button whose font, border, background and
        /// accessible text follow Checked at call time. It must be called again after Checked
        /// changes. When unchecked, the border colour equals the background, so only the checked
        /// state shows a visible 2px Ink border.
        /// </summary>
        private void StyleSource(CheckBox c) {
            c.Font = c.Checked ? sourceBold : sourceRegular;
            c.Appearance = Appearance.Button;
            c.FlatStyle = FlatStyle.Flat;
            c.FlatAppearance.BorderSize = c.Checked ? 2 : 1;
            c.FlatAppearance.BorderColor = c.Checked ? Ink : Surface;
            c.TextAlign = ContentAlignment.MiddleCenter;
            c.BackColor = c.Checked ? SelectedColor : Surface;
            c.ForeColor = Ink;
            c.Padding = new Padding(5, 2, 5, 2);
            c.AccessibleDescription = c.Checked ? "Selected search source" : "Unselected search source";
        }
        /// <summary>
        /// Edits the category list returned by Categories(). Every action changes Local.Options,
        /// personal links or extraCategories and then calls save, which persists and redraws.
        /// Hidden categories stay in the list and are drawn with a "(hidden)" suffix.
        /// </summary>
        private void ManageCategories() {
            using (Form f = new Form { Text = "Link categories", ClientSize = new Size(650, 420), StartPosition = FormStartPosition.CenterParent }) {
                ListBox list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26 };
                list.DrawItem += (sender, e) => {
                    // DrawItem can fire with Index -1, for example when the list has no items, so
                    // nothing is drawn then.
                    if (e.Index < 0) return;
                    e.DrawBackground();
                    string s = (string)list.Items[e.Index];
                    TextRenderer.DrawText(e.Graphics, s + (CategoryVisible(s) ? "" : " (hidden)"), list.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter);
                    e.DrawFocusRectangle();
                };
                // Rebuilds the items from Categories() so the list shows the state after each
                // save.
                Action reload = delegate {
                    list.Items.Clear();
                    foreach (string c in Categories()) list.Items.Add(c);
                };
                reload();
                f.Controls.Add(list);
                FlowLayoutPanel bar = Bar(f);
                bar.Height = 86;
                Func<string> selected = () => list.SelectedItem as string;
                // Saves the local options, the personal links and categories.xml, which holds one
                // name element per entry in extraCategories. The list and the main links reload
                // only when all three succeed. Otherwise the error is shown and in-memory edits
                // are kept.
                Action save = delegate {
                    try { Local.Save(); SavePersonal(); DeskFiles.Store("categories.xml", Encoding.UTF8.GetBytes(new XElement("categories", extraCategories.Select(x => new XElement("name", x))).ToString())); reload(); ReloadLinks(); }
                    catch (Exception e) { MessageBox.Show(f, e.Message); }
                };
                bar.Controls.Add(Btn("Add", delegate {
                    var d = EditFields("Category / subcategory", new[] { "Category (e.g. Websites/Mail)" }, new[] { "" });
                    if (d == null) return;
                    // A name needs one or two non-blank parts split on '/'. "Websites/Mail"
                    // passes, while "A/B/C" (three parts), "A/" and "" (a blank part) are
                    // rejected.
                    string name = d[0].Trim(); if (name.Split('/').Length > 2 || name.Split('/').Any(string.IsNullOrWhiteSpace)) { MessageBox.Show(f, "Use Category or Category/Subcategory."); return; }
                    // Adding a name also removes it from Hidden, so re-adding a hidden category
                    // makes it visible again.
                    Local.Options.Categories.Add(name); Local.Options.Hidden.Remove(name); save();
                }, 110));
                bar.Controls.Add(Btn("Rename", delegate {
                    string c = selected(); if (c == null) return;
                    // Matches c itself and anything under "c/". The slash keeps "Web" from
                    // matching "Websites". A single non-personal link in that range blocks the
                    // rename.
                    if (AllLinks().Any(l => !personal.Contains(l) && (Group(l) == c || Group(l).StartsWith(c + "/")))) { MessageBox.Show(f, "Rename company categories in the license panel."); return; }
                    var d = EditFields("Rename personal category", new[] { "New name" }, new[] { c });
                    if (d == null) return;
                    // An invalid new name ends the rename silently, without a message.
                    string n = d[0].Trim(); if (n.Split('/').Length > 2 || n.Split('/').Any(string.IsNullOrWhiteSpace)) return;
                    // Swaps only the prefix. Renaming "Web" to "Sites" turns "Web/Mail" into
                    // "Sites/Mail", because Substring(c.Length) keeps "/Mail".
                    foreach (DeskLink l in personal.Where(x => Group(x) == c || Group(x).StartsWith(c + "/"))) l.category = n + Group(l).Substring(c.Length);
                    // Distinct merges entries when the new name already exists, which keeps the
                    // ordered list free of duplicates.
                    Local.Options.Categories = Categories().Select(x => x == c || x.StartsWith(c + "/") ? n + x.Substring(c.Length) : x).Distinct().ToList();
                    extraCategories = extraCategories.Where(x => x != c && !x.StartsWith(c + "/")).ToList(); save();
                }, 110));
                // Remove returns false when c was not hidden, and c is then added, so the button
                // toggles the state.
                bar.Controls.Add(Btn("Hide / show", delegate { string c = selected(); if (c == null) return; if (!Local.Options.Hidden.Remove(c)) Local.Options.Hidden.Add(c); save(); }, 110));
                bar.Controls.Add(Btn("Remove", delegate {
                    string c = selected(); if (c == null) return;
                    if (MessageBox.Show(f, "Move personal links to Files and hide this category? Company links remain managed on the server.", "Categories", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // Only personal links are moved to "Files". Company links in the category are
                    // left as they are.
                    foreach (DeskLink l in personal.Where(x => Group(x) == c || Group(x).StartsWith(c + "/"))) l.category = "Files";
                    Local.Options.Categories = Categories().Where(x => x != c && !x.StartsWith(c + "/")).ToList();
                    extraCategories = extraCategories.Where(x => x != c && !x.StartsWith(c + "/")).ToList();
                    Local.Options.Hidden.Add(c); save();
                }, 110));
                // Creates two buttons from one body. Each handler keeps its own delta. For [A,B,C]
                // with B selected, Move up gives i=1 and j=0, so the list becomes [B,A,C]. The
                // bounds check ignores no selection (i=-1), moving the first item up and moving
                // the last item down. Selection is restored after save because reload clears it.
                foreach (int delta in new[] { -1, 1 }) bar.Controls.Add(Btn(delta < 0 ? "Move up" : "Move down", delegate {
                    string c = selected(); var list2 = Categories().ToList(); int i = list2.IndexOf(c), j = i + delta;
                    if (i < 0 || j < 0 || j >= list2.Count) return; list2.RemoveAt(i); list2.Insert(j, c); Local.Options.Categories = list2; save(); list.SelectedItem = c;
                }, 110));
                bar.Controls.Add(Btn("Close", delegate { f.Close(); }, 110));
                ApplyTheme(f); f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Selects current, or the first item when current is not among values. The values must
        /// therefore contain at least one entry.
        /// </summary>
        private ComboBox Choice(IEnumerable<string> values, string current) {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(values.ToArray()); c.SelectedIndex = Math.Max(0, c.Items.IndexOf(current)); return c;
        }
        private void ShowSettings() {
            using (Form f = new Form { Text = "Settings", ClientSize = new Size(680, 350), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
                ComboBox theme = Choice(Preferences.Themes, Pref.Theme);
                ComboBox scope = Choice(new[] { "File name only", "Full path (including folders)" }, Pref.SearchFullPath ? "Full path (including folders)" : "File name only");
                NumericUpDown size = new NumericUpDown { Minimum = 8, Maximum = 16, Value = (decimal)Pref.FontSize };
                string[] names = { "Search", "Links", "Notes", "To Order" };
                // Keeps only the tab indexes that Allowed accepts. The startup combo lists just
                // those tabs, so its positions differ from tab indexes.
                int[] available = Enumerable.Range(0, 4).Where(Allowed).ToArray();
                // StartTab is clamped to 0..3 before lookup. A saved tab that is no longer allowed
                // falls back to the first available one.
                ComboBox start = Choice(available.Select(i => names[i]), names[Math.Max(0, Math.Min(3, Local.Options.StartTab))]);
                // "System default" is always offered. A browser appears only when Local.App finds
                // it, and the PDF list below follows the same rule.
                ComboBox web = Choice(new[] { "System default", "Chrome", "Microsoft Edge" }.Where(x => x == "System default" || Local.App(x) != null), Local.Options.Web);
                ComboBox pdf = Choice(new[] { "System default", "Adobe Acrobat Reader", "Chrome", "Microsoft Edge" }.Where(x => x == "System default" || Local.App(x) != null), Local.Options.Pdf);
                // Places each control 43px below the previous one, starting at 18. The label array
                // is indexed by y, so its order must match the control array.
                int y = 0; foreach (Control c in new Control[] { theme, scope, size, start, web, pdf }) {
                    int top = 18 + y * 43; f.Controls.Add(new Label { Left = 14, Top = top + 3, Width = 170, Text = new[] { "Theme", "Search in", "Results font size", "Startup tab", "Web browser", "PDF application" }[y++] });
                    c.SetBounds(190, top, 465, 29); f.Controls.Add(c);
                }
                FlowLayoutPanel bar = Bar(f); bar.Height = 58;
                // The dialog closes before RefreshDesk runs.
                bar.Controls.Add(Btn("Refresh license", delegate { f.Close(); RefreshDesk(true); }, 135));
                bar.Controls.Add(Btn("Backups...", delegate { ShowBackups(); }, 125));
                bar.Controls.Add(Btn("Open diagnostic log", delegate { DiagnosticLog.Open(); }, 160));
                bar.Controls.Add(Btn("Save", delegate {
                    // Full-path search is on only for the second scope entry.
                    Pref.Theme = theme.Text; Pref.SearchFullPath = scope.SelectedIndex == 1; Pref.FontSize = (float)size.Value;
                    // Maps the combo position back to a tab index. With available {0,2,3},
                    // choosing "Notes" (position 1) stores 2.
                    Local.Options.StartTab = start.SelectedIndex >= 0 ? available[start.SelectedIndex] : 0;
                    Local.Options.Web = web.Text; Local.Options.Pdf = pdf.Text;
                    // Persists first, then rebuilds sources and reapplies theme and grid. On
                    // failure the dialog stays open, but the values assigned above remain in
                    // memory.
                    try { Local.Save(); Pref.Save(); RebuildSources(null); RestoreSources(); ApplyTheme(this); ApplyGrid(); f.Close(); }
                    catch (Exception e) { MessageBox.Show(f, e.Message); }
                }, 110));
                bar.Controls.Add(Btn("Cancel", delegate { f.Close(); }, 110));
                ApplyTheme(f); f.ShowDialog(this);
            }
        }
        private void ShowDiagnostics() {
            using (Form f = new Form { Text = "Magic Desk diagnostics", ClientSize = new Size(760, 550), MinimumSize = new Size(700, 500), Font = Font, StartPosition = FormStartPosition.CenterParent }) {
                // DateTime.MinValue marks that nothing has been applied yet. Otherwise the next
                // check is shown as 72 hours after checkedUtc in the universal "u" format.
                TextBox report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = "Last applied (UTC): " + (checkedUtc == DateTime.MinValue ? "never" : checkedUtc.ToString("u")) + Environment.NewLine + "Next automatic check: " + (checkedUtc == DateTime.MinValue ? "next start" : "first start after " + checkedUtc.AddHours(72).ToString("u")) + Environment.NewLine + lastReport };
                Panel locations = new Panel { Width = 760, Dock = DockStyle.Bottom, Height = 135, Padding = new Padding(12) };
                locations.Controls.Add(new Label { Text = "Company sync root", Left = 12, Top = 12, Width = 320, Height = 24, Font = new Font(Font, FontStyle.Bold) });
                TextBox root = new TextBox { Text = Local.Options.CompanyRoot, Left = 12, Top = 42, Width = 620, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
                Button browse = Btn("Browse...", delegate { using (FolderBrowserDialog d = new FolderBrowserDialog()) { if (Directory.Exists(root.Text)) d.SelectedPath = root.Text; if (d.ShowDialog(f) == DialogResult.OK) root.Text = d.SelectedPath; } }, 104); browse.SetBounds(644, 40, 104, 32); browse.Anchor = AnchorStyles.Right | AnchorStyles.Top; locations.Controls.AddRange(new Control[] { root, browse, new Label { Text = "Maps %CompanyRoot% for this PC. Leave empty to use OneDriveCommercial.\r\nSave the location before checking the assigned folders.", Left = 12, Top = 80, Width = 730, Height = 48, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top } });
                f.Controls.Add(report); f.Controls.Add(locations);
                FlowLayoutPanel bar = Bar(f); bar.Height = 48;
                bar.Controls.Add(Btn("Save location", delegate {
                    string value = root.Text.Trim();
                    // An empty value is accepted. A non-empty one must be an absolute path to a
                    // folder that exists on this PC.
                    if (value.Length > 0 && (!Path.IsPathRooted(value) || !Directory.Exists(value))) { MessageBox.Show(f, "Select an existing absolute folder for this PC."); return; }
                    // Restores the previous root if saving fails, so memory matches what was
                    // stored.
                    string old = Local.Options.CompanyRoot; try { Local.Options.CompanyRoot = value; Local.Save(); } catch (Exception e) { Local.Options.CompanyRoot = old; MessageBox.Show(f, e.Message); return; }
                    // A changed root can change the folders, so any running scan is cancelled,
                    // results are cleared and sources are rebuilt.
                    if (scan != null) { scan.Cancel = true; scan = null; timer.Stop(); SetBusy(false); } Rows.Clear(); Grid.RowCount = 0; RebuildSources(null); RestoreSources(); MessageBox.Show(f, "Location saved.", "Diagnostics");
                }, 128));
                bar.Controls.Add(Btn("Check locations", delegate {
                    // Lists the database first, then one entry per effective folder, each with its
                    // status and path, separated by blank lines.
                    List<string> items = EffectiveFolders().Select(fo => fo.Name + ": " + (Directory.Exists(fo.Path) ? "OK" : "Unavailable") + "\r\n" + fo.Path).ToList();
                    items.Insert(0, "Database: " + (File.Exists(EffectiveDatabase()) ? "OK" : "Unavailable") + "\r\n" + EffectiveDatabase());
                    MessageBox.Show(f, string.Join("\r\n\r\n", items), "Locations"); }, 140));
                bar.Controls.Add(Btn("Save report...", delegate {
                    // Only IO and access errors are caught and shown.
                    using (SaveFileDialog d = new SaveFileDialog { FileName = "MagicDesk-diagnostics.txt", Filter = "Text file|*.txt" })
                        if (d.ShowDialog(f) == DialogResult.OK) try { File.WriteAllText(d.FileName, report.Text); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { MessageBox.Show(f, e.Message); }
                }, 130));
                bar.Controls.Add(Btn("Close", delegate { f.Close(); }, 110));
                ApplyTheme(f); f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Throws IOException on the first problem found. Every name must be in BackupNames and
        /// every value must be a string of at most 400000 characters. ui.json is deserialized,
        /// checked, given a default Favorites list and this PC's CompanyRoot, then written back
        /// into files. XML entries are checked after that.
        /// </summary>
        internal static void ValidateBackup(Dictionary<string, object> files) {
            if (files.Keys.Any(n => !BackupNames.Contains(n))) throw new IOException("Unknown backup file.");
            // Iterates over a copy because the loop body replaces the ui.json value in the
            // dictionary.
            foreach (KeyValuePair<string, object> kv in files.ToArray()) {
                string s = kv.Value as string;
                if (s == null || s.Length > 400000) throw new IOException("Invalid backup data.");
                if (kv.Key == "ui.json") {
                    Options o = Gate.J().Deserialize<Options>(s);
                    if (o == null || o.Categories == null || o.Hidden == null || o.Views == null) throw new IOException("Invalid UI backup.");
                    if (o.Favorites == null) o.Favorites = new List<string>();
                    LinkLayouts.Validate(o);
                    if (o.Favorites.Any(x => x == null || x.Length > 2300)) throw new IOException("Invalid favorite.");
                    o.CompanyRoot = Local.Options.CompanyRoot; files[kv.Key] = Gate.J().Serialize(o);
                }
            }
            // This runs after the first loop has proven every value is a string, so the cast
            // cannot fail.
            foreach (KeyValuePair<string, object> entry in files.Where(p => p.Key.EndsWith(".xml"))) {
                XElement x = ParseBackupXml((string)entry.Value);
                // settings.xml needs a root of "MagicDesk" or "MagicFinder". Other files need a
                // root named after the file, for example "links" for links.xml.
                string expected = entry.Key == "settings.xml" ? "MagicDesk" : Path.GetFileNameWithoutExtension(entry.Key);
                if (x.Name.LocalName != expected && !(entry.Key == "settings.xml" && x.Name.LocalName == "MagicFinder")) throw new IOException("Invalid XML backup.");
                if (entry.Key == "links.xml" && x.Elements("link").Any(l => string.IsNullOrWhiteSpace((string)l.Attribute("name")) || !DeskFiles.Target((string)l.Attribute("target")))) throw new IOException("Invalid link backup.");
                if (entry.Key == "notes.xml") foreach (XElement t in x.Elements("task")) {
                    int priority; DateTime added;
                    // Every task needs a priority from 1 to 10, a parsable added date and a
                    // non-blank name.
                    if (!int.TryParse((string)t.Attribute("priority"), out priority) || priority < 1 || priority > 10 || !DateTime.TryParse((string)t.Attribute("added"), out added) || string.IsNullOrWhiteSpace((string)t.Attribute("name"))) throw new IOException("Invalid task backup.");
                    // due and remind are optional, but each one present must parse through
                    // TaskTime.
                    foreach (string field in new[] { "due", "remind" }) if (t.Attribute(field) != null && !TaskTime(t, field).HasValue) throw new IOException("Invalid reminder date.");
                    if (t.Attribute("reminderMode") != null) { int mode; if (!int.TryParse((string)t.Attribute("reminderMode"), out mode) || mode < 0 || mode > 3) throw new IOException("Invalid reminder mode."); }
                }
            }
        }

        private static string NormalizeTarget(string s) {
            s = (s ?? "").Trim();
            return s.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + s : s;
        }
        /// <summary>
        /// Two links share a favorite entry only when both name and target are equal. The newline
        /// separates the two parts.
        /// </summary>
        private static string FavoriteKey(DeskLink l) { return l.name + "\n" + l.target; }
        private bool Favorite(DeskLink l) { return (Local.Options.Favorites ?? new List<string>()).Contains(FavoriteKey(l)); }
        /// <summary>
        /// Copies the list first, so a failed save restores the earlier favorites before showing
        /// the error.
        /// </summary>
        private void ToggleFavorite(DeskLink l) {
            List<string> old = (Local.Options.Favorites ?? new List<string>()).ToList();
            try {
                if (Local.Options.Favorites == null) Local.Options.Favorites = new List<string>();
                string key = FavoriteKey(l);
                if (!Local.Options.Favorites.Remove(key)) Local.Options.Favorites.Add(key);
                Local.Save(); ReloadLinks();
            } catch (Exception e) { Local.Options.Favorites = old; MessageBox.Show(this, e.Message, "Favorites"); }
        }
        /// <summary>
        /// Adds an auto-sizing row to tiles. Its width is capped at the page width minus 45 but is
        /// never below 260, and a height of 0 leaves the height unlimited. indent sets the left
        /// margin.
        /// </summary>
        private FlowLayoutPanel LinkRow(int indent = 4) {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(Math.Max(260, linksPage.ClientSize.Width - 45), 0), Margin = new Padding(indent, 0, 4, 3) };
            tiles.Controls.Add(row); return row;
        }
    }
}
