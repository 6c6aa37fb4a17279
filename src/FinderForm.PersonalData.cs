using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace MagicFinder {
    public partial class FinderForm : Form {
        /// <summary>
        /// Each tile is a button that opens the link, plus its own context menu. The Pin/Unpin text
        /// is chosen when the tile is built, and the menu does not update it afterwards.
        /// </summary>
        void AddLinkTile(FlowLayoutPanel flow, DeskLink item) {
            Button button = Btn(item.name, delegate { LinkAction("Open", item); }, 150);
            button.Height = 30; button.Font = linkTileFont; button.AutoEllipsis = true;
            linkTip.SetToolTip(button, item.name + Environment.NewLine + item.target);
            flow.Controls.Add(button);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(Favorite(item) ? "Unpin from Favorites" : "Pin to Favorites", null, delegate { ToggleFavorite(item); });
            menu.Items.Add("Copy link", null, delegate {
                // Copies the resolved target, so a %CompanyRoot% template becomes a concrete path.
                // Clipboard errors are shown in a message box instead of propagating.
                try { Clipboard.SetText(Local.Resolve(item.target)); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            });
            // copy stays null when the target is not a file-style path, such as an http link, and
            // the Opening handler below checks for that.
            ToolStripItem copy = null;
            if (DeskFiles.ValidPath(item.target)) {
                copy = menu.Items.Add("Copy file", null, delegate {
                    try { Clipboard.SetDataObject(FileData(new[] { Local.Resolve(item.target) }), true); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message); }
                });
            }
            // Checked each time the menu opens, so the item is disabled whenever the resolved file
            // is missing at that moment.
            menu.Opening += delegate { if (copy != null) copy.Enabled = File.Exists(Local.Resolve(item.target)); };
            // Edit and Remove are offered only for items found in personal; other links get only
            // the pin and copy entries.
            if (personal.Contains(item)) {
                menu.Items.Add("Edit", null, delegate { LinkAction("Edit", item); });
                menu.Items.Add("Remove", null, delegate { LinkAction("Remove", item); });
            }
            button.ContextMenuStrip = menu;
            // Ties the menu's lifetime to the button. ReloadLinks disposes every tile on each
            // rebuild, so the menus go with them.
            button.Disposed += delegate { menu.Dispose(); };
        }

        /// <summary>
        /// Rebuilds the whole panel. A Favorites section comes first, in pin order, then one
        /// heading per top-level category with its "top/sub" subcategories listed beneath it.
        /// </summary>
        void ReloadLinks() {
            if (tiles.IsDisposed) return;
            tiles.SuspendLayout();
            try {
                while (tiles.Controls.Count > 0) tiles.Controls[0].Dispose();
                DeskLink[] all = AllLinks().ToArray();
                // Favorites are shown in the order of their keys in Options.Favorites, not in link
                // order.
                DeskLink[] favoriteLinks = all.Where(Favorite).OrderBy(l => Local.Options.Favorites.IndexOf(FavoriteKey(l))).ToArray();
                if (favoriteLinks.Length > 0) {
                    tiles.Controls.Add(new Label { Text = "Favorites", AutoSize = true, Font = categoryHeadingFont,
                        Margin = new Padding(5, 12, 4, 5) });
                    RenderLinkRows("favorites", favoriteLinks, 4);
                }
                string[] cats = Categories().Where(CategoryVisible).ToArray();
                // The top-level name is the text before the first '/', deduplicated
                // case-insensitively, so "Tools" and "tools/PDF" share one "Tools" heading.
                foreach (string top in cats.Select(c => c.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase)) {
                    tiles.Controls.Add(new Label { Text = top, AutoSize = true, Font = categoryHeadingFont, Margin = new Padding(5, 14, 4, 5) });
                    // Matches the category itself and its children. The "/" suffix stops "Tool"
                    // from also claiming "Tools/x".
                    foreach (string cat in cats.Where(c => c.Equals(top, StringComparison.OrdinalIgnoreCase) ||
                        c.StartsWith(top + "/", StringComparison.OrdinalIgnoreCase))) {
                        // For "Tools/PDF" the sub-label reads "PDF", and its rows get a left
                        // indent of 16 instead of 4.
                        if (cat.Contains("/"))
                            tiles.Controls.Add(new Label { Text = cat.Substring(cat.IndexOf('/') + 1), AutoSize = true,
                                Font = subcategoryFont, Margin = new Padding(16, 8, 4, 3) });
                        RenderLinkRows("category:" + cat, all.Where(x => Group(x).Equals(cat, StringComparison.OrdinalIgnoreCase)),
                            cat.Contains("/") ? 16 : 4);
                    }
                }
            } finally { tiles.ResumeLayout(); }
            // Runs after layout resumes, so the newly created labels and buttons are themed too.
            ApplyTheme(linksPage);
        }

        /// <summary>
        /// Notes and layouts are saved to disk first, so the snapshot matches what is on screen. If
        /// the notes cannot be saved, the backup stops instead of copying stale notes.
        /// </summary>
        Dictionary<string, object> BackupFiles() {
            if (!SaveNotes()) throw new IOException("Could not save notes.");
            SaveLayout(tasks, "tasks"); SaveOrderLayout();
            Dictionary<string, object> files = new Dictionary<string, object>();
            foreach (string name in BackupNames) {
                string path = Path.Combine(DeskFiles.Root, name);
                if (File.Exists(path)) files[name] = File.ReadAllText(path);
            }
            // The JSON round trip gives an independent Options object, so blanking CompanyRoot
            // below leaves the live settings untouched.
            Options options = Gate.J().Deserialize<Options>(Gate.J().Serialize(Local.Options));
            options.CompanyRoot = "";
            // This entry replaces any ui.json the loop above read from disk.
            files["ui.json"] = Gate.J().Serialize(options);
            // The 400000-byte limit is measured on the UTF-8 serialized dictionary, before the
            // envelope fields are added.
            if (System.Text.Encoding.UTF8.GetByteCount(Gate.J().Serialize(files)) > 400000)
                throw new IOException("Backup exceeds 400 KB. Reduce personal notes or links.");
            return files;
        }

        /// <summary>
        /// Validation runs before any file is touched. The current files are then copied to a
        /// timestamped BeforeRestore folder, which is kept afterwards as a safety copy.
        /// </summary>
        internal static void RestorePersonalData(Dictionary<string, object> data) {
            ValidateBackup(data);
            // Milliseconds in the folder name keep two restores within the same second from
            // sharing a folder, where File.Copy without overwrite would fail.
            string before = Path.Combine(DeskFiles.Root, "BeforeRestore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(before);
            foreach (string name in BackupNames) {
                string path = Path.Combine(DeskFiles.Root, name);
                if (File.Exists(path)) File.Copy(path, Path.Combine(before, name));
            }
            try {
                foreach (string name in BackupNames) {
                    // A name present in the backup is rewritten, and a name absent from it is
                    // deleted, so the result mirrors the backup instead of mixing old and new
                    // files.
                    if (data.ContainsKey(name))
                        DeskFiles.Store(name, System.Text.Encoding.UTF8.GetBytes((string)data[name]));
                    else {
                        string path = Path.Combine(DeskFiles.Root, name);
                        if (File.Exists(path)) File.Delete(path);
                    }
                }
            } catch {
                // On any failure, every name is restored from the safety copy and files that did
                // not exist before are deleted. The original exception is then rethrown.
                foreach (string name in BackupNames) {
                    string path = Path.Combine(before, name);
                    if (File.Exists(path)) DeskFiles.Store(name, File.ReadAllBytes(path));
                    else { string current = Path.Combine(DeskFiles.Root, name); if (File.Exists(current)) File.Delete(current); }
                }
                throw;
            }
        }

        /// <summary>
        /// The form's in-memory notes and layouts predate the restore, so these flags are set and
        /// the app exits. The restored files are loaded on the next start.
        /// </summary>
        void RestoreFiles(Dictionary<string, object> data) {
            RestorePersonalData(data);
            noteDirty = false; layoutLoading = true;
            MessageBox.Show(this, "Restore complete. Start Magic Desk again.", "Restore");
            Application.Exit();
        }

        /// <summary>
        /// Parses with DTDs prohibited, no resolver and a limit of 1048576 characters, so entity
        /// declarations and oversized text make the load throw.
        /// </summary>
        internal static XElement ParseBackupXml(string text) {
            using (var reader = System.Xml.XmlReader.Create(new StringReader(text),
                new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 }))
                return XElement.Load(reader);
        }

        /// <summary>
        /// Validates a copy of the dictionary, then writes the envelope as UTF-8 without BOM to a
        /// uniquely named temp file beside the target. File.Replace or File.Move then puts it in
        /// place, and the finally deletes the temp file if any step failed.
        /// </summary>
        internal static void WriteBackupFile(string path, Dictionary<string, object> files) {
            ValidateBackup(new Dictionary<string, object>(files));
            BackupEnvelope envelope = new BackupEnvelope {
                version = 1, createdUtc = DateTime.UtcNow.ToString("o"), files = files
            };
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, Gate.J().Serialize(envelope), new System.Text.UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal static Dictionary<string, object> ReadBackupFile(string path) {
            // The size is checked before reading; 1048576 bytes is also the serializer's
            // MaxJsonLength.
            if (new FileInfo(path).Length > 1048576) throw new IOException("Backup file is too large.");
            BackupEnvelope envelope = Gate.J().Deserialize<BackupEnvelope>(File.ReadAllText(path));
            // Only version 1 envelopes with a files dictionary are accepted.
            if (envelope == null || envelope.version != 1 || envelope.files == null)
                throw new IOException("Unsupported backup format.");
            ValidateBackup(envelope.files);
            return envelope.files;
        }

        /// <summary>
        /// A missing, unreadable or null file yields an empty dictionary, which callers read as "no
        /// backups recorded".
        /// </summary>
        Dictionary<string, string> BackupDates() {
            try { return Gate.J().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(DeskFiles.Root, "backup-dates.json"))) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }

        /// <summary>
        /// kind is "local" or "server"; the time is stored as a UTC round-trip string.
        /// </summary>
        void RecordBackup(string kind) {
            Dictionary<string, string> dates = BackupDates();
            dates[kind] = DateTime.UtcNow.ToString("o");
            DeskFiles.Store("backup-dates.json", System.Text.Encoding.UTF8.GetBytes(Gate.J().Serialize(dates)));
        }

        /// <summary>
        /// RoundtripKind keeps the stored strings as UTC, and ToLocalTime shows them in short local
        /// format. A missing or unparsable entry reads "not recorded on this PC".
        /// </summary>
        string BackupDateText() {
            Dictionary<string, string> dates = BackupDates();
            return string.Join(Environment.NewLine,
                new[] { "local", "server" }.Select(k => {
                    DateTime time;
                    string value;
                    return "Last successful " + k + " backup: " + (dates.TryGetValue(k, out value) &&
                    DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out time) ? time.ToLocalTime().ToString("g") : "not recorded on this PC");
                }));
        }

        /// <summary>
        /// A modal dialog. A 500 ms timer refreshes the date label, so times recorded by any of the
        /// buttons appear without reopening it.
        /// </summary>
        void ShowBackups() {
            using (Form dialog = new Form { Text = "Backups", ClientSize = new Size(650, 255),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false }) {
                Label info = new Label { Left = 16, Top = 15, Width = 610, Height = 65, Text = BackupDateText() };
                dialog.Controls.Add(info);
                dialog.Controls.Add(new Label { Left = 16, Top = 85, Width = 610, Height = 62,
                    Text = "Settings, personal links, favorites, notes and reminders.\r\nActivation and company configuration are not included. Local backup files contain readable personal data." });
                FlowLayoutPanel a = Bar(dialog); a.Height = 96;
                // A local save refreshes the label at once; the other buttons rely on the timer.
                a.Controls.Add(Btn("Save to file...", delegate { LocalBackup(false); info.Text = BackupDateText(); }, 140));
                a.Controls.Add(Btn("Restore from file...", delegate { LocalBackup(true); }, 155));
                a.Controls.Add(Btn("Save to server", delegate { Backup(false); }, 140));
                a.Controls.Add(Btn("Restore from server", delegate { Backup(true); }, 165));
                a.Controls.Add(Btn("Close", delegate { dialog.Close(); }, 110));
                using (Timer timer = new Timer { Interval = 500 }) {
                    timer.Tick += delegate { info.Text = BackupDateText(); };
                    timer.Start(); ApplyTheme(dialog); dialog.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// backupBusy blocks re-entry while a backup or restore is running. It is reset in finally,
        /// which also covers the early returns after Cancel.
        /// </summary>
        void LocalBackup(bool restore) {
            if (backupBusy) return;
            backupBusy = true;
            try {
                if (!restore) using (SaveFileDialog dialog = new SaveFileDialog {
                    Filter = "Magic Desk backup (*.magicdesk)|*.magicdesk",
                    FileName = "MagicDesk-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".magicdesk", OverwritePrompt = true }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // BackupFiles throws when notes cannot be saved or the data exceeds 400 KB.
                    // The catch below shows the message, and no date is recorded.
                    WriteBackupFile(dialog.FileName, BackupFiles());
                    RecordBackup("local");
                    MessageBox.Show(this, "Backup saved.", "Backup");
                } else using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Magic Desk backup (*.magicdesk)|*.magicdesk" }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // The file is read and validated before the confirmation prompt, so an invalid
                    // file fails without asking the user.
                    Dictionary<string, object> data = ReadBackupFile(dialog.FileName);
                    if (MessageBox.Show(this, "Replace personal data with this backup? A safety copy will be made. Magic Desk will close afterwards.",
                        "Restore", MessageBoxButtons.YesNo) == DialogResult.Yes) RestoreFiles(data);
                }
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, restore ? "Restore" : "Backup"); } finally { backupBusy = false; }
        }

        /// <summary>
        /// Returns the attribute as UTC, or null when it is missing or unparsable. The invariant
        /// culture and RoundtripKind read the "o" strings that TaskEdit writes.
        /// </summary>
        internal static DateTime? TaskTime(XElement t, string attr) {
            DateTime when;
            return DateTime.TryParse((string)t.Attribute(attr), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out when) ? when.ToUniversalTime() : (DateTime?)null;
        }
        static string TaskDueText(XElement t) {
            DateTime? due = TaskTime(t, "due");
            return due == null ? "" : due.Value.ToLocalTime().ToString("g");
        }
        /// <summary>
        /// True once the reminder time has passed and ack is not "true". now is converted to UTC
        /// for the comparison; an Unspecified value is treated as local time.
        /// </summary>
        internal static bool ReminderDue(XElement t, DateTime now) {
            DateTime? r = TaskTime(t, "remind");
            return r != null && r.Value <= now.ToUniversalTime() && (string)t.Attribute("ack") != "true";
        }

        /// <summary>
        /// Add mode starts empty; edit mode needs a selected task and quietly does nothing without
        /// one. Save builds a new XElement and puts it in the old task's place.
        /// </summary>
        void TaskEdit(bool edit) {
            XElement old = edit ? SelectedTask() : null;
            if (edit && old == null) return;
            using (Form d = new Form { Text = edit ? "Edit task" : "Add task", ClientSize = new Size(600, 480),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false }) {
                TextBox name = new TextBox { Text = old == null ? "" : (string)old.Attribute("name"), MaxLength = 160 };
                TextBox heading = new TextBox { Text = old == null ? "" : (string)old.Attribute("heading"), MaxLength = 200 };
                NumericUpDown priority = new NumericUpDown { Minimum = 1, Maximum = 10,
                    Value = old == null ? 5 : (int)old.Attribute("priority") };
                TextBox desc = new TextBox { Text = old == null ? "" : old.Value, Multiline = true,
                    ScrollBars = ScrollBars.Vertical, MaxLength = 20000 };
                int y = 15;
                foreach (var item in new[] { new { N = "Name", C = (Control)name }, new { N = "Heading", C = (Control)heading },
                    new { N = "Priority (10 = highest)", C = (Control)priority } }) {
                    d.Controls.Add(new Label { Text = item.N, Left = 14, Top = y + 4, Width = 170 });
                    item.C.SetBounds(190, y, 390, 27); d.Controls.Add(item.C); y += 40;
                }
                DateTimePicker due = new DateTimePicker { Format = DateTimePickerFormat.Custom,
                    CustomFormat = "dd/MM/yyyy HH:mm", ShowCheckBox = true, Checked = false };
                DateTime? oldDue = old == null ? null : TaskTime(old, "due");
                // With no stored due time, the picker starts one hour ahead but unchecked, so no
                // due date is saved unless the user ticks it.
                due.Value = oldDue == null ? DateTime.Now.AddHours(1) : oldDue.Value.ToLocalTime();
                due.Checked = oldDue != null; due.SetBounds(190, 140, 250, 28);
                d.Controls.Add(new Label { Text = "Due (local time)", Left = 14, Top = 144, Width = 170 });
                d.Controls.Add(due);
                ComboBox reminder = Choice(new[] { "No reminder", "At due time", "1 hour before", "1 day before" }, "No reminder");
                int remindermode;
                // reminderMode is the index into the four choices. Missing, non-numeric or
                // out-of-range values leave "No reminder" selected.
                if (old != null && int.TryParse((string)old.Attribute("reminderMode"), out remindermode) && remindermode >= 0 && remindermode < 4)
                    reminder.SelectedIndex = remindermode;
                reminder.SetBounds(190, 181, 250, 28);
                d.Controls.Add(new Label { Text = "Remind me", Left = 14, Top = 185, Width = 170 });
                d.Controls.Add(reminder);
                d.Controls.Add(new Label { Text = "Description", Left = 14, Top = 228, Width = 150 });
                desc.SetBounds(14, 253, 566, 155); d.Controls.Add(desc);
                FlowLayoutPanel a = Bar(d);
                a.Controls.Add(Btn("Save", delegate {
                    if (string.IsNullOrWhiteSpace(name.Text)) { MessageBox.Show(d, "Enter a name."); return; }
                    // A reminder is computed from the due time, so any reminder choice needs one.
                    if (reminder.SelectedIndex > 0 && !due.Checked) { MessageBox.Show(d, "Select a due date for this reminder."); return; }
                    DateTime? dueUtc = null;
                    if (due.Checked) {
                        // The picker value is treated as local wall-clock time. A time skipped by
                        // a clock change is rejected here, because ConvertTimeToUtc throws for
                        // such times.
                        DateTime localDue = DateTime.SpecifyKind(due.Value, DateTimeKind.Unspecified);
                        if (TimeZoneInfo.Local.IsInvalidTime(localDue)) {
                            MessageBox.Show(d, "This time does not exist due to a clock change. Choose another time."); return; }
                        dueUtc = TimeZoneInfo.ConvertTimeToUtc(localDue);
                    }
                    XElement item = new XElement("task", new XAttribute("name", name.Text.Trim()),
                        new XAttribute("heading", heading.Text.Trim()), new XAttribute("priority", priority.Value),
                        new XAttribute("added", old == null ? DateTime.UtcNow.ToString("o") : (string)old.Attribute("added")),
                        new XAttribute("reminderMode", reminder.SelectedIndex), desc.Text);
                    if (dueUtc != null) item.SetAttributeValue("due", dueUtc.Value.ToString("o"));
                    if (reminder.SelectedIndex > 0 && dueUtc != null) {
                        // Index 1 reminds at the due time, 2 one hour earlier, and 3 24 hours
                        // earlier. A task due 10:00 UTC with index 3 gets a reminder at 10:00 UTC
                        // the day before.
                        DateTime remind = dueUtc.Value.AddHours(reminder.SelectedIndex == 2 ? -1 : reminder.SelectedIndex == 3 ? -24 : 0);
                        item.SetAttributeValue("remind", remind.ToString("o"));
                        // When the due time and mode are unchanged, the old remind and ack values
                        // are carried over, so editing other fields does not re-fire an
                        // acknowledged reminder.
                        if (old != null && oldDue == dueUtc && (string)old.Attribute("reminderMode") == reminder.SelectedIndex.ToString()) {
                            item.SetAttributeValue("remind", (string)old.Attribute("remind")); item.SetAttributeValue("ack", (string)old.Attribute("ack"));
                        }
                    }
                    // A new task goes to the end; an edited task keeps its position.
                    int index = old == null ? todos.Count : todos.IndexOf(old);
                    if (old != null) todos.Remove(old); todos.Insert(index, item); noteDirty = true;
                    // If saving fails, the previous list content is put back and the dialog stays
                    // open.
                    if (!SaveNotes()) { todos.Remove(item); if (old != null) todos.Insert(index, old); return; }
                    ListTasks(); d.Close(); }, 110));
                a.Controls.Add(Btn("Cancel", delegate { d.Close(); }, 110));
                ApplyTheme(d); d.ShowDialog(this);
            }
        }
    }
}
