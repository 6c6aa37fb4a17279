using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MagicFinder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicFinder.Tests {
    /// <summary>
    /// Puts each test behind the gate as a valid lease leaves the program: a fresh DeskFiles.Root,
    /// Gate.Initial set to an active snapshot, then the main window shown.
    /// </summary>
    static class Desk {
        public static string Fresh() {
            string dir = Path.Combine(Path.GetTempPath(), "magicdesk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DeskFiles.Root = dir; Preferences.FilePath = Path.Combine(dir, "settings.xml");
            DiagnosticLog.Start(Path.Combine(dir, "Logs")); Local.Options = Local.Load();
            return dir;
        }
        public static DeskSnapshot Snapshot(string database = @"\\srv\share\db.txt") {
            return new DeskSnapshot { status = "active", installationId = Guid.NewGuid().ToString("D"), configVersion = 1,
                folders = new[] { new DeskFolder { name = "Projects", pathTemplate = @"\\srv\share\projects" } },
                desk = new DeskConfig { schema = 1, search = true, links = true, notes = true, order = true, history = true,
                    team = "team-" + Guid.NewGuid().ToString("N"), database = database,
                    shortcuts = new[] { new DeskLink { name = "Intranet", category = "Websites", target = "https://intranet.example/" } } } };
        }
        public static FinderForm Open(DeskSnapshot snapshot = null) {
            Gate.Initial = snapshot ?? Snapshot(); Gate.Issued = DateTime.UtcNow;
            FinderForm f = new FinderForm(AppDomain.CurrentDomain.BaseDirectory);
            f.Show(); Pump(() => f.Visible, 2000);
            return f;
        }
        /// <summary>Runs the message loop until the condition holds; false on time-out.</summary>
        public static bool Pump(Func<bool> until, int ms = 15000) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!until()) { if (DateTime.UtcNow > end) return false; Application.DoEvents(); Thread.Sleep(10); }
            return true;
        }
        public static T Get<T>(object target, string field) {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }
        public static object Call(object target, string method, params object[] args) {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }
        public static object Static(string method, params object[] args) {
            return typeof(FinderForm).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control {
            foreach (Control c in root.Controls) {
                if (c is T t && match(t)) return t;
                T inner = Find(c, match); if (inner != null) return inner;
            }
            return null;
        }
        public static Button Button(Control root, string text) { return Find<Button>(root, b => b.Text.Replace("&", "") == text); }
        /// <summary>The text boxes and combo boxes of a dialog, in the order they were added.</summary>
        public static Control[] Fields(Control root) { return root.Controls.Cast<Control>().Where(c => c is TextBox || c is ComboBox).ToArray(); }
        /// <summary>A \\server\share path that MONO_IOMAP maps back to the local path.</summary>
        public static string Unc(string path) { return @"\\" + path.Replace('/', '\\').TrimStart('\\'); }
        /// <summary>
        /// Answers dialogs the program opens: each step waits for an open form whose title is
        /// `title`, lets `act` fill or check it, then presses its button `press`.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(params (string title, Action<Form> act, string press)[] steps) {
            int next = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate {
                if (next >= steps.Length) { timer.Stop(); return; }
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Text == steps[next].title && x.Visible);
                if (form == null) return;
                var step = steps[next];
                // An act that throws is not ready yet (its assertions do not hold): it is tried again.
                try { step.act?.Invoke(form); } catch (Exception) { return; }
                next++;
                // Queued, so the tick returns first: Mono fires no tick while one is still running,
                // and the press may open the next dialog.
                form.BeginInvoke((Action)(() => Button(form, step.press).PerformClick()));
            };
            timer.Start(); return timer;
        }
    }
}
