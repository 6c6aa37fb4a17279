/*
 * Holds the entry point, the data types exchanged with the server and stored on disk, and the
 * static helpers behind them. Main either shows the diagnostics window, or takes a per-user mutex,
 * prepares local files, asks Gate for a license and runs the main form. Gate first tries a
 * DPAPI-protected cached lease, accepting it only if its RSA signature, claims and configuration
 * check out. Otherwise it fetches a snapshot online, verifies it and caches the lease.
 * DeskFiles.Store writes files under the local application data folder through a temp file, and
 * Local loads the user options from ui.json when the type is first used.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Principal;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security;
using System.Linq;

namespace MagicFinder {
    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            // Diagnostics mode is entered with --diagnostics or by holding Shift and Ctrl at
            // launch. It skips the mutex and the license check.
            if (args.Any(a => a.Equals("--diagnostics", StringComparison.OrdinalIgnoreCase)) || ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) == (Keys.Shift | Keys.Control))) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                StartupDiagnostics.Show();
                return;
            }
            bool created;
            // The mutex name includes the user's SID in the Local\ namespace, so a second launch
            // by the same user in the same session exits silently.
            using (Mutex m = new Mutex(true, "Local\\MagicDesk14-" + WindowsIdentity.GetCurrent().User.Value, out created)) {
                if (!created) return;
                DiagnosticLog.Start(null);
                try {
                    Local.Prepare(null);
                    // Without a license, Main returns and the form is never created.
                    if (!Gate.Start()) return;
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (FinderForm f = new FinderForm(AppDomain.CurrentDomain.BaseDirectory)) Application.Run(f);
                } catch (Exception e) { DiagnosticLog.Error("startup", e); StartupDiagnostics.Save("Startup: " + StartupDiagnostics.Describe(e)); }
            }
        }
    }

    public class DeskLink { public string name { get; set; } public string category { get; set; } public string target { get; set; } public override string ToString() { return name; } }
    public class DeskFolder { public string name { get; set; } public string pathTemplate { get; set; } }
    public class DeskCategory { public string name { get; set; } public bool enabled { get; set; } }
    public class DeskConfig { public DeskCategory[] categories { get; set; } public int schema { get; set; } public bool notes { get; set; } public bool order { get; set; } public bool history { get; set; } public string team { get; set; } public bool search { get; set; } public bool links { get; set; } public string database { get; set; } public DeskLink[] shortcuts { get; set; } }
    public class DeskSnapshot { public Ticket lease { get; set; } public DeskConfig desk { get; set; } public DeskFolder[] folders { get; set; } public string installationId { get; set; } public int configVersion { get; set; } public string status { get; set; } }
    /// <summary>
    /// Store writes to a GUID-suffixed temp file, then replaces or moves it over the target. The
    /// temp file is deleted if any step fails.
    /// </summary>
    public static class DeskFiles { public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicDesk"); public static void Store(string name, byte[] data) { Directory.CreateDirectory(Root); string d = Path.Combine(Root, name), t = d + "." + Guid.NewGuid().ToString("N"); try { File.WriteAllBytes(t, data); if (File.Exists(d)) File.Replace(t, d, null); else File.Move(t, d); } finally { if (File.Exists(t)) File.Delete(t); } }
        /// <summary>
        /// Accepts absolute http/https URLs that have a host; anything else must pass ValidPath.
        /// Empty input, more than 2048 characters or any control character fails first.
        /// </summary>
        public static bool Target(string t) { if (string.IsNullOrWhiteSpace(t) || t.Length > 2048 || t.Any(char.IsControl)) return false; Uri u; if (Uri.TryCreate(t, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https")) return u.Host.Length > 0; return ValidPath(t); }
        /// <summary>
        /// Allows drive paths such as C:\x, UNC paths such as \\server\share, or one of the three
        /// %...% placeholders in the pattern followed by a separator. Device prefixes \\.\ and \\?\
        /// and double quotes are refused.
        /// </summary>
        public static bool ValidPath(string t) { return t != null && t.Length <= 2048 && !t.Any(char.IsControl) && !t.StartsWith("\\\\.\\") && !t.StartsWith("\\\\?\\") && !t.Contains("\"") && Regex.IsMatch(t, @"^(?:[A-Za-z]:[\\/]|\\\\[^\\/]+\\[^\\/]+|%(?:USERPROFILE|OneDriveCommercial|CompanyRoot)%[\\/])", RegexOptions.IgnoreCase); } }
    public class OrderItem { public string id, team, supplier, item, quantity, description, created_by, created_at, done_by, done_at, link, part_no; public int version; }
    public class OrderPage { public OrderItem[] items; public bool more; }
    /// <summary>
    /// payload is the claim JSON exactly as signed; signature is its Base64 signature.
    /// </summary>
    public class Ticket { public string payload { get; set; } public string signature { get; set; } }
    /// <summary>
    /// issued and expires are seconds since the Unix epoch held in Gate.Epoch.
    /// </summary>
    public class Claim { public string app { get; set; } public long issued { get; set; } public long expires { get; set; } public DeskSnapshot state { get; set; } }
    public static class Gate {
        /// <summary>
        /// Initial holds the snapshot Main was admitted with, Issued its issue time, and Last the
        /// accumulated diagnostic text.
        /// </summary>
        public static readonly bool Required = true;
        public static DeskSnapshot Initial;
        public static DateTime Issued;
        public static string Last = "";
        internal static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Creates a new serializer on each call, limited to 1048576 characters of JSON and a
        /// nesting depth of 20.
        /// </summary>
        internal static JavaScriptSerializer J() { return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 20 }; }
        public static string PathName { get { return Path.Combine(DeskFiles.Root, "lease14.dat"); } }
        /// <summary>
        /// The signature is checked over the exact payload bytes with SHA-256 before the payload is
        /// parsed. The claim must then have the expected app name, active status, the given
        /// installation id and a lifetime of exactly 259200 seconds (three days). It must also be
        /// unexpired and issued no more than five minutes ahead of now.
        /// </summary>
        internal static DeskSnapshot Verify(Ticket t, string id, string pub, DateTime now, out DateTime date) {
            if (t == null || t.payload == null || t.payload.Length > 262144) throw new InvalidDataException("Signed lease missing. Check Worker version and LEASE_KEY.");
            // An ephemeral key container means the imported public key is not persisted in a key
            // store.
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                r.FromXmlString(pub);
                if (!r.VerifyData(Encoding.UTF8.GetBytes(t.payload), "SHA256", Convert.FromBase64String(t.signature))) throw new InvalidDataException("Invalid lease signature.");
            }
            Claim c = J().Deserialize<Claim>(t.payload);
            if (c == null || c.app != "MagicDesk/14" || c.state == null || c.state.status != "active" || c.state.installationId != id || c.expires - c.issued != 259200 || now >= Epoch.AddSeconds(c.expires) || Epoch.AddSeconds(c.issued) > now.AddMinutes(5)) throw new InvalidDataException("Lease invalid or expired.");
            // The state returned is the one inside the signed claim, not an unsigned outer copy.
            date = Epoch.AddSeconds(c.issued); Validate(c.state); return c.state; }
        /// <summary>
        /// Rejects a configuration that lacks schema 1, folders or shortcuts, or that has a folder
        /// path or link target failing the DeskFiles checks. It also rejects one with search,
        /// links, notes and order all off.
        /// </summary>
        static void Validate(DeskSnapshot s) { if (s.desk == null || s.desk.schema != 1 || s.folders == null || s.desk.shortcuts == null || s.folders.Any(f => f == null || !DeskFiles.ValidPath(f.pathTemplate)) || s.desk.shortcuts.Any(l => l == null || !DeskFiles.Target(l.target)) || (!s.desk.search && !s.desk.links && !s.desk.notes && !s.desk.order)) throw new InvalidDataException("Invalid configuration."); }
        static string PublicKey() { using (Stream s = typeof(Gate).Assembly.GetManifestResourceStream("desk.pub")) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd(); }
        public static void Clear() { if (File.Exists(PathName)) File.Delete(PathName); }
        /// <summary>
        /// The lease is DPAPI-protected for the current Windows user. Any failure, such as a
        /// missing file, a decrypt error, a bad signature or expiry, returns null so Decide falls
        /// back to the online check.
        /// </summary>
        public static DeskSnapshot Cached() { try { Ticket t = J().Deserialize<Ticket>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PathName), null, DataProtectionScope.CurrentUser))); return Verify(t, LicenseIdentity.LoadOrCreate(LicenseIdentity.DefaultPath).Id, PublicKey(), DateTime.UtcNow, out Issued); } catch { return null; } }
        /// <summary>
        /// A non-active status deletes the cached lease and returns the snapshot unverified. An
        /// active one is validated and verified against its own installationId, and its lease is
        /// re-read from the raw JSON and stored protected. Each stage appends to Last and saves it
        /// as the startup diagnostic.
        /// </summary>
        public static DeskSnapshot Online() { LicenseTestResult r = LicenseTest.Run(); Last = r.Report; StartupDiagnostics.Save(Last); if (!r.Success) throw new IOException(r.Summary); try { DeskSnapshot s = J().Deserialize<DeskSnapshot>(r.Raw); if (s.status != "active") { Clear(); return s; } Validate(s); s = Verify(s.lease, s.installationId, PublicKey(), DateTime.UtcNow, out Issued); Ticket t = J().Deserialize<DeskSnapshot>(r.Raw).lease; DeskFiles.Store("lease14.dat", ProtectedData.Protect(Encoding.UTF8.GetBytes(J().Serialize(t)), null, DataProtectionScope.CurrentUser)); Last += Environment.NewLine + "Signed lease verified; local cache saved."; StartupDiagnostics.Save(Last); return s; } catch (Exception e) { Last += Environment.NewLine + "Stage: validate configuration, signature or save local lease" + Environment.NewLine + StartupDiagnostics.Describe(e); StartupDiagnostics.Save(Last); throw; } }
        public static bool Start() { return Decide(() => Cached(), () => Online()); }
        /// <summary>
        /// Tries the cache first, then the online check, and returns true only for an active
        /// snapshot. Exceptions and other statuses are logged and return false, so Main exits.
        /// </summary>
        internal static bool Decide(Func<DeskSnapshot> cached, Func<DeskSnapshot> online) { try { Initial = cached(); if (Initial != null) return true; Initial = online(); if (Initial.status == "active") return true; DiagnosticLog.Write("license_start " + Initial.status); }
            catch (Exception e) { DiagnosticLog.Error("license_start", e); StartupDiagnostics.Save(Last + Environment.NewLine + "Gate error: " + StartupDiagnostics.Describe(e)); } return false; }
    }
    public class ColumnLayout { public int[] Widths { get; set; } public int[] Order { get; set; } }
    public class Options { public string[] SelectedFolders { get; set; } public bool UseDatabase { get; set; } public int StartTab { get; set; } public string Web { get; set; } public string Pdf { get; set; } public string CompanyRoot { get; set; } public Dictionary<string, List<LinkPlacement>> LinkLayouts { get; set; }
        public List<string> Favorites { get; set; } public List<string> Categories { get; set; } public List<string> Hidden { get; set; } public Dictionary<string, ColumnLayout> Views { get; set; }
        /// <summary>
        /// These defaults are used when ui.json is absent and whenever loading it fails.
        /// </summary>
        public Options() { SelectedFolders = new string[0]; UseDatabase = true; Web = Pdf = "System default"; CompanyRoot = ""; LinkLayouts = new Dictionary<string, List<LinkPlacement>>(); Favorites = new List<string>(); Categories = new List<string>(); Hidden = new List<string>(); Views = new Dictionary<string, ColumnLayout>(); } }
    public static class Local {
        public static Options Options = Load();
        /// <summary>
        /// If Categories, Hidden or Views is missing, or the link layouts are invalid, the whole
        /// file is discarded in favour of defaults. A missing Favorites list is repaired in place
        /// instead.
        /// </summary>
        public static Options Load() { try { string p = Path.Combine(DeskFiles.Root, "ui.json"); Options o = File.Exists(p) ? Gate.J().Deserialize<Options>(File.ReadAllText(p)) : new Options(); if (o == null || o.Categories == null || o.Hidden == null || o.Views == null) throw new IOException(); if (o.Favorites == null) o.Favorites = new List<string>(); LinkLayouts.Validate(o); return o; } catch { return new Options(); } }
        public static void Save() { DeskFiles.Store("ui.json", Encoding.UTF8.GetBytes(Gate.J().Serialize(Options))); }
        /// <summary>
        /// Acts only when the current identity file is absent and a legacy one exists. The legacy
        /// file is loaded, copied into DeskFiles.Root and reloaded from there, and is left where it
        /// was. Errors are logged and rethrown.
        /// </summary>
        public static void Prepare(string legacyRoot = null) {
            string oldRoot = legacyRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicFinder");
            string legacy = Path.Combine(oldRoot, "license-test.dat");
            string current = LicenseIdentity.DefaultPath;
            if (!File.Exists(current) && File.Exists(legacy)) { try { LicenseIdentity.LoadOrCreate(legacy); DeskFiles.Store("license-test.dat", File.ReadAllBytes(legacy)); LicenseIdentity.LoadOrCreate(current); DiagnosticLog.Write("identity_migrated_legacy_preserved"); } catch (Exception ex) { DiagnosticLog.Error("identity_migration", ex); throw; } }
        }
        /// <summary>
        /// %CompanyRoot% is replaced by Options.CompanyRoot, or by an environment variable when
        /// that is blank, with trailing separators trimmed. Root "D:\Co\" and "%CompanyRoot%\a.pdf"
        /// give "D:\Co\a.pdf". With no root the result is empty; other paths go to
        /// LicenseTest.ResolveTemplate.
        /// </summary>
        public static string Resolve(string path) {
            if (string.IsNullOrEmpty(path)) return "";
            if (path.StartsWith("%CompanyRoot%", StringComparison.OrdinalIgnoreCase)) {
                string r = Options.CompanyRoot;
                if (string.IsNullOrWhiteSpace(r)) r = Environment.GetEnvironmentVariable("OneDriveCommercial");
                if (string.IsNullOrWhiteSpace(r)) return "";
                return r.TrimEnd('\\', '/') + path.Substring("%CompanyRoot%".Length);
            }
            return LicenseTest.ResolveTemplate(path);
        }

        /// <summary>
        /// Maps three known display names to executables and returns null for any other name, such
        /// as "System default". The per-user and machine App Paths keys, including the WOW6432Node
        /// view, are tried first, then fixed install folders.
        /// </summary>
        public static string App(string name) {
            string exe = name == "Chrome" ? "chrome.exe" : name == "Microsoft Edge" ? "msedge.exe" : name == "Adobe Acrobat Reader" ? "AcroRd32.exe" : null;
            if (exe == null) return null;
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (string n in name == "Adobe Acrobat Reader" ? new[] { "AcroRd32.exe", "Acrobat.exe" } : new[] { exe })
                    foreach (string b in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" }) using (RegistryKey k = root.OpenSubKey(b + n)) {
                        string p = k == null ? null : k.GetValue(null) as string;
                        // Registry values may be quoted, so quotes are trimmed before the
                        // existence check and in the returned path.
                        if (p != null && File.Exists(p.Trim('"'))) return p.Trim('"');
                    }
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) {
                string p = Path.Combine(root, name == "Chrome" ? @"Google\Chrome\Application\chrome.exe" : name == "Microsoft Edge" ? @"Microsoft\Edge\Application\msedge.exe" : @"Adobe\Acrobat DC\Acrobat\Acrobat.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Adds installationId to the caller's dictionary, then sends it with the identity token. A
        /// non-200 reply becomes an IOException carrying the body's "error" text when it has one,
        /// or the status code otherwise.
        /// </summary>
        public static Dictionary<string, object> Request(string endpoint, Dictionary<string, object> data) {
            LicenseIdentity who = LicenseIdentity.LoadOrCreate(LicenseIdentity.DefaultPath);
            data["installationId"] = who.Id;
            LicenseHttpResponse r = LicenseTest.Send(endpoint, Gate.J().Serialize(data), who.Token);
            if (r.Code != 200) { string msg = "Server request failed (" + r.Code + ")."; try { msg = (string)Gate.J().Deserialize<Dictionary<string, object>>(r.Body)["error"]; } catch { } throw new IOException(msg); }
            return Gate.J().Deserialize<Dictionary<string, object>>(r.Body); }
    }
    public static class StartupDiagnostics {
        /// <summary>
        /// Walks at most five exceptions down the InnerException chain. Bearer tokens, and runs of
        /// 43 or more letters, digits, '_' or '-', are replaced in each message before it is kept.
        /// </summary>
        public static string Describe(Exception e) { List<string> parts = new List<string>(); for (int i = 0; e != null && i < 5; i++, e = e.InnerException) { string m = e.Message ?? ""; m = Regex.Replace(m, @"(?i)Bearer\s+\S+", "Bearer [redacted]"); m = Regex.Replace(m, @"[A-Za-z0-9_-]{43,}", "[redacted]"); parts.Add(e.GetType().FullName + " HRESULT=" + e.HResult.ToString("X8") + " " + m); } return string.Join(Environment.NewLine, parts); }
        /// <summary>
        /// A failure to save is only logged, so diagnostics never stop startup.
        /// </summary>
        public static void Save(string text) { try { DeskFiles.Store("startup-diagnostic.txt", Encoding.UTF8.GetBytes("Magic Desk 0.17 / " + DateTime.UtcNow.ToString("o") + Environment.NewLine + text)); } catch (Exception e) { DiagnosticLog.Error("diagnostic_save", e); } }
        /// <summary>
        /// Success means the online request and verification finished; the summary then separates
        /// active from other statuses. The saved report always begins with the identity file path.
        /// </summary>
        public static LicenseTestResult Run() { Gate.Last = ""; LicenseTestResult r = new LicenseTestResult(); try { Local.Prepare(); DeskSnapshot s = Gate.Online(); r.Success = true; r.Status = s.status; r.Summary = s.status == "active" ? "ACTIVE - Signed license verified and saved." : s.status.ToUpperInvariant() + " - Main window cannot start. Review this installation in the admin panel."; r.Report = Gate.Last + Environment.NewLine + "Signed lease: " + (s.status == "active" ? "verified" : "not issued"); }
            catch (Exception e) { r.Summary = "FAILED - See the detailed report below."; r.Report = Gate.Last + Environment.NewLine + Describe(e); } r.Report = "Identity file: " + LicenseIdentity.DefaultPath + Environment.NewLine + r.Report; Save(r.Report); return r; }
        public static void Show() { DiagnosticLog.Start(null); using (LicenseTestForm f = new LicenseTestForm()) Application.Run(f); }
    }
    /// <summary>
    /// ReadBackupFile accepts version 1 only. files maps backup file names to their text contents.
    /// </summary>
    public class BackupEnvelope { public int version { get; set; } public string createdUtc { get; set; } public Dictionary<string, object> files { get; set; } }
    public class SupplierList { public string[] items { get; set; } }

    public class LinkPlacement { public string Key { get; set; } public bool NewRow { get; set; } }
    /// <summary>
    /// Null layouts become an empty dictionary. More than 500 entries, keys over 220 characters,
    /// null or over-2000 placement lists, or null or over-2300-character placement keys throw,
    /// which makes Local.Load fall back to defaults.
    /// </summary>
    public static class LinkLayouts { public static void Validate(Options o) { if (o.LinkLayouts == null) o.LinkLayouts = new Dictionary<string, List<LinkPlacement>>(); if (o.LinkLayouts.Count > 500 || o.LinkLayouts.Any(p => p.Key.Length > 220 || p.Value == null || p.Value.Count > 2000 || p.Value.Any(x => x == null || x.Key == null || x.Key.Length > 2300))) throw new IOException("Invalid link layout."); } }
}
