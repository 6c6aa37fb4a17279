/*
 * Checks the rules beneath the jobs directly, without driving the main window: lease decisions and
 * signatures, the licence diagnostic's requests and reply checks, identity storage, path and
 * target validation, scanning, preferences, backups, reminder times, layouts and formatting. Each
 * test calls a public or reflected static member and asserts on its result or on the exact
 * exception message captured by Message. Desk.Fresh gives each test its own folder, so saved files
 * don't carry over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MagicFinder;
using Xunit;

namespace MagicFinder.Tests {
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests {
        /// <summary>
        /// Message of the exception the action throws, or null when it completes, so a test can
        /// compare exact error texts or assert success.
        /// </summary>
        static string Message(Action act) { return Record.Exception(act)?.Message; }

        [Fact]
        public void GateDecidesAndVerifiesSignedLeases() {
            string dir = Desk.Fresh();
            // A cached snapshot is used as it stands, so the online delegate, which would throw,
            // is never called. With no cache, a pending status or a failing online check both
            // refuse, and the failure's text lands in startup-diagnostic.txt.
            Assert.True(Gate.Decide(() => Desk.Snapshot(), () => throw new InvalidOperationException("online asked")));
            Assert.False(Gate.Decide(() => null, () => new DeskSnapshot { status = "pending" }));
            Assert.False(Gate.Decide(() => null, () => throw new IOException("server offline")));
            Assert.Contains("server offline", File.ReadAllText(Path.Combine(dir, "startup-diagnostic.txt")));
            // A throwaway 1024-bit key signs the test leases, and Verify receives its public half
            // as XML.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false }) {
                string pub = rsa.ToXmlString(false);
                DateTime now = DateTime.UtcNow, date;
                // issued counts seconds since Gate.Epoch. The lease lasts 259200 s, which is 3 ×
                // 86400, three days.
                long issued = (long)(now - Gate.Epoch).TotalSeconds;
                Func<Action<Claim>, Ticket> lease = change => {
                    Claim c = new Claim { app = "MagicDesk/14", issued = issued, expires = issued + 259200, state = Desk.Snapshot() };
                    c.state.installationId = "me"; change(c);
                    string payload = Gate.J().Serialize(c);
                    return new Ticket { payload = payload, signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), "SHA256")) };
                };
                Assert.Equal("me", Gate.Verify(lease(c => { }), "me", pub, now, out date).installationId);
                Assert.Equal(Gate.Epoch.AddSeconds(issued), date);
                // Changing the id inside the signed payload breaks the signature, even though the
                // expected id is changed to match.
                Ticket tampered = lease(c => { }); tampered.payload = tampered.payload.Replace("\"me\"", "\"you\"");
                Assert.Equal("Invalid lease signature.", Message(() => Gate.Verify(tampered, "you", pub, now, out date)));
                Assert.StartsWith("Signed lease missing", Message(() => Gate.Verify(null, "me", pub, now, out date)));
                // Each change must be refused: an older app version, a revoked state, another
                // installation, a lifetime one second over 259200, or an issue time 301 seconds
                // ahead of now.
                foreach (Action<Claim> bad in new Action<Claim>[] { c => c.app = "MagicDesk/13", c => c.state.status = "revoked", c => c.state.installationId = "other",
                    c => c.expires += 1, c => { c.issued += 301; c.expires += 301; } })
                    Assert.Equal("Lease invalid or expired.", Message(() => Gate.Verify(lease(bad), "me", pub, now, out date)));
                // At now + 259200 the lease has reached its expiry and is refused, so the expiry
                // instant itself is already invalid.
                Assert.Equal("Lease invalid or expired.", Message(() => Gate.Verify(lease(c => { }), "me", pub, now.AddSeconds(259200), out date)));
                // A valid signature over bad content still fails: schema 2 or a relative folder
                // template gives Invalid configuration.
                Assert.Equal("Invalid configuration.", Message(() => Gate.Verify(lease(c => c.state.desk.schema = 2), "me", pub, now, out date)));
                Assert.Equal("Invalid configuration.", Message(() => Gate.Verify(lease(c => c.state.folders[0].pathTemplate = "relative"), "me", pub, now, out date)));
            }
        }

        [Fact]
        public void LicenseTestChecksRegistersAndValidatesReplies() {
            string path = Path.Combine(Desk.Fresh(), "id.dat"), id = LicenseIdentity.LoadOrCreate(path).Id;
            List<string> routes = new List<string>();
            // Feeds canned replies in order and records each route asked for. Dequeue throws if
            // more requests arrive than there are replies.
            Func<LicenseHttpResponse[], LicenseTestResult> run = replies => {
                Queue<LicenseHttpResponse> q = new Queue<LicenseHttpResponse>(replies); routes.Clear();
                return LicenseTest.Run(path, (route, body, token) => { routes.Add(route); return q.Dequeue(); });
            };
            Func<int, object, LicenseHttpResponse> json = (code, value) => new LicenseHttpResponse { Code = code, ContentType = "application/json; charset=utf-8", Body = Gate.J().Serialize(value) };
            Func<string, object[], Dictionary<string, object>> reply = (status, folders) => new Dictionary<string, object> { { "mode", "diagnostic" }, { "installationId", id }, { "status", status }, { "folders", folders } };
            object[] projects = { new Dictionary<string, object> { { "name", "Projects" }, { "pathTemplate", @"\\srv\share\p" } } };

            // A 401 from check leads to register, and a pending reply to registration still counts
            // as success.
            LicenseTestResult r = run(new[] { json(401, new { error = "unknown" }), json(200, reply("pending", new object[0])) });
            Assert.Equal(new[] { "api/check", "api/register" }, routes);
            Assert.True(r.Success); Assert.StartsWith("PENDING", r.Summary);
            Dictionary<string, object> active = reply("active", projects);
            active["licenseId"] = Guid.NewGuid().ToString(); active["username"] = "ann"; active["configVersion"] = 3;
            // An active check reply needs no registration. The report shows the configuration
            // version and each folder template.
            r = run(new[] { json(200, active) });
            Assert.Equal(new[] { "api/check" }, routes);
            Assert.StartsWith("ACTIVE", r.Summary); Assert.Contains("Configuration version: 3", r.Report); Assert.Contains(@"Template: \\srv\share\p", r.Report);
            // Each reply below breaks one check in turn: version 0, folders on a rejected status,
            // a relative template, an unknown status, and a reply for another installation.
            active["configVersion"] = 0;
            Assert.Contains("Invalid configuration version.", run(new[] { json(200, active) }).Report);
            Assert.Contains("Unexpected folder list.", run(new[] { json(200, reply("rejected", projects)) }).Report);
            active["configVersion"] = 1; active["folders"] = new object[] { new Dictionary<string, object> { { "name", "P" }, { "pathTemplate", @"rel\p" } } };
            Assert.Contains("Invalid folder path.", run(new[] { json(200, active) }).Report);
            Assert.Contains("Unexpected status.", run(new[] { json(200, reply("paused", new object[0])) }).Report);
            Dictionary<string, object> other = reply("pending", new object[0]); other["installationId"] = Guid.NewGuid().ToString();
            Assert.Contains("Unexpected diagnostic response.", run(new[] { json(200, other) }).Report);
            // A reply that isn't JSON fails the run outright.
            r = run(new[] { new LicenseHttpResponse { Code = 200, ContentType = "text/html", Body = "<html/>" } });
            Assert.False(r.Success); Assert.Contains("Unexpected response format.", r.Report);
            // HTTP failures map to fixed summaries. 429 asks to retry later. 401 on both check and
            // register is an authentication rejection. Other codes such as 502 are named.
            Assert.Equal("FAILED - Too many requests. Please try again later.", run(new[] { json(429, new { }) }).Summary);
            Assert.Equal("FAILED - Installation authentication rejected. Keep the report for diagnosis.", run(new[] { json(401, new { }), json(401, new { }) }).Summary);
            Assert.Equal("FAILED - Server or proxy returned HTTP 502.", run(new[] { json(502, new { }) }).Summary);
        }

        [Fact]
        public void IdentityFilesAreKeptAndDamagedOnesRefused() {
            string path = Path.Combine(Desk.Fresh(), "id.dat");
            // A second load from the same path returns the stored id and token. The token is 43
            // base64url characters, the unpadded length for 32 bytes.
            LicenseIdentity a = LicenseIdentity.LoadOrCreate(path), b = LicenseIdentity.LoadOrCreate(path);
            Assert.Equal(a.Id, b.Id); Assert.Equal(a.Token, b.Token); Assert.Matches("^[A-Za-z0-9_-]{43}$", a.Token);
            // The file holds a version line, the id and the token, protected for the current user
            // with the class's private entropy, which is read here by reflection.
            byte[] entropy = (byte[])typeof(LicenseIdentity).GetField("Entropy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // A well-formed file whose id is the empty GUID must still be refused.
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes("1\n" + Guid.Empty + "\n" + a.Token), entropy, DataProtectionScope.CurrentUser));
            Assert.Equal("Invalid identity.", Message(() => LicenseIdentity.LoadOrCreate(path)));
            // 16385 bytes is one over 16 KiB and is refused by size, and the refused file is left
            // in place.
            File.WriteAllBytes(path, new byte[16385]);
            Assert.Equal("Invalid identity size.", Message(() => LicenseIdentity.LoadOrCreate(path)));
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void TargetsAndPathsAreChecked() {
            // Accepted are drive paths, UNC shares, and the USERPROFILE, CompanyRoot and
            // OneDriveCommercial placeholders in any letter case.
            foreach (string ok in new[] { @"C:\Reports", @"\\srv\share", @"%USERPROFILE%\Docs", @"%CompanyRoot%/Docs", @"%onedrivecommercial%\x" })
                Assert.True(DeskFiles.ValidPath(ok), ok);
            // Refused are device and pipe namespaces, quotes, relative paths, other variables such
            // as TEMP, a server with no share, control characters, and a path of 3 + 2046 = 2049
            // characters.
            foreach (string bad in new[] { @"\\?\C:\x", @"\\.\pipe\x", "C:\\a\"b", @"relative\x", @"%TEMP%\x", @"\\srv", "C:\\a\tb", @"C:\" + new string('a', 2046) })
                Assert.False(DeskFiles.ValidPath(bad), bad);
            Assert.True(DeskFiles.Target("https://intranet.example/x"));
            Assert.True(DeskFiles.Target(@"C:\x.pdf"));
            // Targets must be https URLs or rooted paths; other schemes, embedded newlines, empty
            // text and bare host names are refused.
            foreach (string bad in new[] { "ftp://files.example/", "https://a.example/\n", "", "www.example.com", "mailto:a@b.example" })
                Assert.False(DeskFiles.Target(bad), bad);
        }

        [Fact]
        public void ScanMatchesWildcardsTypesAndDuplicatesAndStopsOnCancel() {
            // The pieces must occur in order. v2_cam has them reversed. camv fails because amv
            // must start after cam ends, so the pieces can't overlap.
            Assert.True(Scan.Matches("old_cam_part_v2", "cam*v2", "cam*v2".Split('*')));
            Assert.False(Scan.Matches("v2_cam", "cam*v2", "cam*v2".Split('*')));
            Assert.False(Scan.Matches("camv", "cam*amv", "cam*amv".Split('*')));
            // With no pieces the term matches regardless of case.
            Assert.True(Scan.Matches("Part.ARD", "part", null));
            string list = Path.Combine(Desk.Fresh(), "db.txt");
            // Part.ARD and its lower-case twin count once. The quoted mcam path is unquoted, the
            // pdf fails the types, other.ard fails the term, and two lines count as skipped.
            File.WriteAllLines(list, new[] { @"\\srv\share\a\Part.ARD", "\"\\\\srv\\share\\b\\part.mcam\"", @"\\srv\share\a\part.ard", @"relative\part.ard", @"\\srv\share\dir\", "", @"C:\x\part.pdf", @"D:\y\other.ard" });
            Scan s = new Scan(); s.Run(list, true, "part", new[] { "*.ard", "*.MCAM" });
            Assert.True(s.Done); Assert.Equal("", s.Error); Assert.Equal(2, s.Skipped);
            Assert.Equal(new[] { @"\\srv\share\a\Part.ARD", @"\\srv\share\b\part.mcam" }, s.Queue.Select(r => r.Path));
            // With the last argument true the term is matched against the full path, so share*b
            // finds the file under folder b; by name alone nothing matches.
            s = new Scan(); s.Run(list, true, "share*b", new[] { "*" }, true);
            Assert.Equal(new[] { @"\\srv\share\b\part.mcam" }, s.Queue.Select(r => r.Path));
            s = new Scan(); s.Run(list, true, "share*b", new[] { "*" });
            Assert.Empty(s.Queue);
            // A scan cancelled before it runs still ends Done, with nothing queued.
            s = new Scan { Cancel = true }; s.Run(list, true, "", new[] { "*" });
            Assert.True(s.Done); Assert.Empty(s.Queue);
            // A missing list ends Done with Error set instead of throwing.
            s = new Scan(); s.Run(list + ".missing", true, "", new[] { "*" });
            Assert.True(s.Done); Assert.NotEqual("", s.Error);
        }

        [Fact]
        public void FolderWalkDoesNotFollowLinksAndSkipsUnrootedPaths() {
            string dir = Desk.Fresh(), sub = Path.Combine(dir, "walk", "sub");
            Directory.CreateDirectory(sub); File.WriteAllText(Path.Combine(sub, "a.ard"), "");
            // A symbolic link to sub is created. The walk must report no error, queue nothing and
            // count exactly one skipped entry.
            System.Diagnostics.Process.Start("ln", "-s " + sub + " " + Path.Combine(dir, "walk", "link")).WaitForExit();
            Scan s = new Scan(); s.Run(Path.Combine(dir, "walk"), false, "", new[] { "*" });
            Assert.Equal("", s.Error); Assert.Empty(s.Queue); Assert.Equal(1, s.Skipped);
        }

        [Fact]
        public void PreferencesLoadCleanAndSave() {
            Desk.Fresh();
            // Patterns are folded to lower case, so *.step appears once and stays selected, and
            // the invalid pattern is dropped. The unknown theme falls back to Blue and font size
            // 40 to 9.
            File.WriteAllText(Preferences.FilePath, "<MagicDesk><FileTypes><Type Pattern='*.STEP' Selected='true'/><Type Pattern='*.step' Selected='false'/><Type Pattern='bad' Selected='true'/></FileTypes>" +
                "<Theme>Rechling</Theme><FontSize>40</FontSize><SearchFullPath>true</SearchFullPath></MagicDesk>");
            Preferences p = Preferences.Load("");
            Assert.Equal(new[] { "*.step" }, p.FileTypes.Select(t => t.Pattern)); Assert.True(p.FileTypes[0].Selected);
            Assert.Equal("Blue", p.Theme); Assert.Equal(9f, p.FontSize); Assert.True(p.SearchFullPath);
            // Saving and reloading keeps the font size, theme and types unchanged.
            p.FontSize = 12.5f; p.Theme = "Sepia"; p.Save();
            p = Preferences.Load("");
            Assert.Equal(12.5f, p.FontSize); Assert.Equal("Sepia", p.Theme); Assert.Equal(new[] { "*.step" }, p.FileTypes.Select(t => t.Pattern));
            // A truncated file loads the defaults instead: the Graphite theme with *.ard and
            // *.mcam selected.
            File.WriteAllText(Preferences.FilePath, "<MagicDesk><Theme>");
            p = Preferences.Load("");
            Assert.Equal("Graphite", p.Theme); Assert.Equal(new[] { "*.ard", "*.mcam" }, p.FileTypes.Where(t => t.Selected).Select(t => t.Pattern));
        }

        [Fact]
        public void BackupsRefuseBadDataAndRestoreExactly() {
            string dir = Desk.Fresh(); Local.Options.CompanyRoot = "/here";
            // Wraps one named file in a backup and returns ValidateBackup's message, or null when
            // it is accepted.
            Func<string, string, string> refused = (name, text) => Message(() => FinderForm.ValidateBackup(new Dictionary<string, object> { { name, text } }));
            Assert.Equal("Unknown backup file.", refused("other.txt", ""));
            // 400001 characters exceeds the size limit.
            Assert.Equal("Invalid backup data.", refused("notes.xml", new string(' ', 400001)));
            Assert.Equal("Invalid XML backup.", refused("links.xml", "<notes/>"));
            Assert.Equal("Invalid link backup.", refused("links.xml", "<links><link name='x' target='relative'/></links>"));
            Assert.Equal("Invalid task backup.", refused("notes.xml", "<notes><task name='t' priority='11' added='2026-01-01T00:00:00Z'/></notes>"));
            Assert.Equal("Invalid reminder mode.", refused("notes.xml", "<notes><task name='t' priority='5' added='2026-01-01T00:00:00Z' reminderMode='4'/></notes>"));
            Assert.Equal("Invalid reminder date.", refused("notes.xml", "<notes><task name='t' priority='5' added='2026-01-01T00:00:00Z' due='soon'/></notes>"));
            Assert.Equal("Invalid UI backup.", refused("ui.json", "{\"Hidden\":null}"));
            Assert.Null(refused("settings.xml", "<MagicFinder/>"));
            // Validation rewrites ui.json in place: the backup's CompanyRoot of /there is replaced
            // by this computer's /here, so a restore keeps the local root.
            var files = new Dictionary<string, object> { { "ui.json", Gate.J().Serialize(new Options { CompanyRoot = "/there" }) }, { "links.xml", "<links/>" } };
            FinderForm.ValidateBackup(files);
            Assert.Equal("/here", Gate.J().Deserialize<Options>((string)files["ui.json"]).CompanyRoot);
            string file = Path.Combine(dir, "b.magicdesk");
            // A version 2 envelope is unsupported. 1048577 bytes is one over 1 MiB and is refused
            // before the envelope is read.
            File.WriteAllText(file, Gate.J().Serialize(new BackupEnvelope { version = 2, files = files }));
            Assert.Equal("Unsupported backup format.", Message(() => FinderForm.ReadBackupFile(file)));
            File.WriteAllBytes(file, new byte[1048577]);
            Assert.Equal("Backup file is too large.", Message(() => FinderForm.ReadBackupFile(file)));
            // A restore replaces the whole personal set. notes.xml is missing from the backup, so
            // it is removed from the folder after being moved into a single BeforeRestore-*
            // folder.
            File.WriteAllText(Path.Combine(dir, "notes.xml"), "<notes/>");
            FinderForm.RestorePersonalData(new Dictionary<string, object> { { "links.xml", "<links/>" } });
            Assert.False(File.Exists(Path.Combine(dir, "notes.xml")));
            Assert.Equal("<links/>", File.ReadAllText(Path.Combine(dir, "links.xml")));
            Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(dir, "BeforeRestore-*").Single(), "notes.xml")));
        }

        [Fact]
        public void TaskTimesAndRemindersCompareInUtc() {
            // 10:00 at +01:00 becomes 09:00 with Kind Utc, while an unparsable due time gives
            // null.
            XElement t = new XElement("task", new XAttribute("remind", "2026-01-01T10:00:00+01:00"), new XAttribute("due", "soon"));
            Assert.Null(FinderForm.TaskTime(t, "due"));
            Assert.Equal(new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc), FinderForm.TaskTime(t, "remind"));
            Assert.Equal(DateTimeKind.Utc, FinderForm.TaskTime(t, "remind").Value.Kind);
            // The reminder is due from exactly 09:00 UTC, not at 08:59. Once ack is true it is no
            // longer due, even a day later.
            Assert.True(FinderForm.ReminderDue(t, new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc)));
            Assert.False(FinderForm.ReminderDue(t, new DateTime(2026, 1, 1, 8, 59, 0, DateTimeKind.Utc)));
            t.SetAttributeValue("ack", "true");
            Assert.False(FinderForm.ReminderDue(t, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void OrderViewsUpgradeToEightColumns() {
            // Seven widths become eight: a new column of width 150 sits at index 2, the old
            // index-2 width moves to index 4, and the old index-3 width stays at 3.
            ColumnLayout v = FinderForm.UpgradeOrderView(new ColumnLayout { Widths = new[] { 10, 11, 12, 13, 14, 15, 16 }, Order = new[] { 0, 1, 2, 3, 4, 5, 6 } });
            Assert.Equal(new[] { 10, 11, 150, 13, 12, 14, 15, 16 }, v.Widths);
            Assert.Equal(new[] { 0, 1, 2, 4, 3, 5, 6, 7 }, v.Order);
            v = FinderForm.UpgradeOrderView(new ColumnLayout { Widths = new[] { 10, 11, 12, 13, 14, 15, 16 }, Order = new[] { 6, 0, 1, 2, 3, 4, 5 } });
            Assert.Equal(new[] { 6, 0, 7, 2, 1, 3, 4, 5 }, v.Order);
            // An order that repeats index 0 is damaged, so the same instance comes back without
            // being upgraded.
            ColumnLayout damaged = new ColumnLayout { Widths = new int[7], Order = new[] { 0, 0, 1, 2, 3, 4, 5 } };
            Assert.Same(damaged, FinderForm.UpgradeOrderView(damaged));
        }

        [Fact]
        public void LinkPlansKeepSavedOrderAndAppendNewLinks() {
            DeskLink[] links = { new DeskLink { name = "A", target = "https://a.example/" }, new DeskLink { name = "B", target = "https://b.example/" }, new DeskLink { name = "C", target = "https://c.example/" } };
            Func<DeskLink, string> key = l => l.name + "\n" + l.target;
            // The saved Tools plan holds C with a new row, a link that no longer exists, A, and C
            // again. The plan keeps the saved order, drops unknown and repeated keys, then appends
            // B, giving C, A, B.
            var layouts = new Dictionary<string, List<LinkPlacement>> { { "CATEGORY:TOOLS", new List<LinkPlacement> {
                new LinkPlacement { Key = key(links[2]), NewRow = true }, new LinkPlacement { Key = "Gone\nhttps://gone.example/" },
                new LinkPlacement { Key = key(links[0]) }, new LinkPlacement { Key = key(links[2]) } } } };
            // The category is looked up upper-cased, so category:Tools finds CATEGORY:TOOLS.
            var plan = (List<LinkPlacement>)Desk.Static("LinkPlan", "category:Tools", links, layouts);
            Assert.Equal(new[] { "C", "A", "B" }, plan.Select(p => p.Key.Split('\n')[0]));
            Assert.Equal(new[] { true, false, false }, plan.Select(p => p.NewRow));
        }

        [Fact]
        public void LondonTimesFollowSummerTime() {
            // Noon UTC in July shows as 13:00 in day/month/year form, and in January noon stays
            // 12:00. Unparsable text comes back unchanged, and null gives empty text.
            Assert.Equal("01/07/2026 13:00", Desk.Static("London", "2026-07-01T12:00:00Z"));
            Assert.Equal("15/01/2026 12:00", Desk.Static("London", "2026-01-15 12:00"));
            Assert.Equal("later", Desk.Static("London", "later"));
            Assert.Equal("", Desk.Static("London", new object[] { null }));
        }

        [Fact]
        public void DiagnosticsRedactCredentialsAndCapTheChain() {
            // The outer message carries a bearer token and the inner one a 43-character run.
            // Describe names the type and HRESULT and redacts both.
            Exception e = new IOException("Bearer abc.def failed", new Exception("key " + new string('A', 43)));
            string text = StartupDiagnostics.Describe(e);
            Assert.Contains("System.IO.IOException HRESULT=", text);
            Assert.Contains("Bearer [redacted] failed", text); Assert.Contains("key [redacted]", text);
            Assert.DoesNotContain("abc.def", text); Assert.DoesNotContain(new string('A', 43), text);
            // Six more wrappers make a chain eight exceptions deep, yet the description splits
            // into only 5 lines.
            for (int i = 0; i < 6; i++) e = new Exception("level", e);
            Assert.Equal(5, StartupDiagnostics.Describe(e).Split('\n').Length);
        }

        [Fact]
        public void LinkLayoutsAreCapped() {
            // Null layouts become an empty map. 501 keys, a 221-character key or a null placement
            // are refused.
            Options o = new Options { LinkLayouts = null };
            LinkLayouts.Validate(o); Assert.Empty(o.LinkLayouts);
            o.LinkLayouts = Enumerable.Range(0, 501).ToDictionary(i => "k" + i, i => new List<LinkPlacement>());
            Assert.Equal("Invalid link layout.", Message(() => LinkLayouts.Validate(o)));
            o.LinkLayouts = new Dictionary<string, List<LinkPlacement>> { { new string('k', 221), new List<LinkPlacement>() } };
            Assert.NotNull(Message(() => LinkLayouts.Validate(o)));
            o.LinkLayouts = new Dictionary<string, List<LinkPlacement>> { { "k", new List<LinkPlacement> { null } } };
            Assert.NotNull(Message(() => LinkLayouts.Validate(o)));
        }

        [Fact]
        public void PathsResolveCompanyRootAndUserFolders() {
            Desk.Fresh();
            // The real variables are saved here and restored in finally, so later tests see them
            // unchanged.
            string profile = Environment.GetEnvironmentVariable("USERPROFILE"), onedrive = Environment.GetEnvironmentVariable("OneDriveCommercial");
            try {
                // With no CompanyRoot and no OneDriveCommercial the placeholder resolves to empty
                // text. When that variable is set it is used. An explicit CompanyRoot wins over
                // it, with no doubled backslash, and the placeholder matches in any case.
                Environment.SetEnvironmentVariable("OneDriveCommercial", null);
                Assert.Equal("", Local.Resolve(@"%CompanyRoot%\Docs"));
                Environment.SetEnvironmentVariable("OneDriveCommercial", @"D:\Sync");
                Assert.Equal(@"D:\Sync\Docs", Local.Resolve(@"%CompanyRoot%\Docs"));
                Local.Options.CompanyRoot = @"C:\Co\";
                Assert.Equal(@"C:\Co\Docs", Local.Resolve(@"%companyroot%\Docs"));
                Environment.SetEnvironmentVariable("USERPROFILE", @"C:\Users\ann");
                Assert.Equal(@"C:\Users\ann\Docs", Local.Resolve(@"%USERPROFILE%\Docs"));
                // An unset USERPROFILE gives an Unavailable text naming the variable instead of a
                // path, while a plain UNC path passes through unchanged.
                Environment.SetEnvironmentVariable("USERPROFILE", null);
                Assert.Equal("Unavailable on this computer (%USERPROFILE%)", Local.Resolve(@"%USERPROFILE%\Docs"));
                Assert.Equal(@"\\srv\share", Local.Resolve(@"\\srv\share"));
            } finally { Environment.SetEnvironmentVariable("USERPROFILE", profile); Environment.SetEnvironmentVariable("OneDriveCommercial", onedrive); }
        }
    }
}
