using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MagicFinder;
using Xunit;

namespace MagicFinder.Tests {
    public class StartTests {
        [Fact]
        public void MainWindowShowsLicensedTabs() {
            Desk.Fresh();
            DeskSnapshot s = Desk.Snapshot(); s.desk.links = false;
            using (FinderForm f = Desk.Open(s)) {
                Assert.True(Desk.Get<Button>(f, "tabSearch").Visible);
                Assert.False(Desk.Get<Button>(f, "tabLinks").Visible);
                Assert.Equal(426, Desk.Get<Button>(f, "notesTab").Left);
            }
        }
    }
}
