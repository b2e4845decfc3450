/*
 * Tests the launcher by pointing RuntimeData.Feed at a temp folder or an address that gives no
 * answer, writing JSON into RuntimeData.Root, and checking the files, logs and controls that
 * result. Site, Write and Logged prepare inputs and wait for output files. Because each test sets
 * the shared static Feed and Root state itself, the tests do not depend on one another's order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvdeRio.Tests
{
    // One class, so the tests that share RuntimeData.Feed and Root run one after another.
    public class LauncherTests
    {
        /// <summary>
        /// Feed address for tests where the site must give no answer; the launcher is expected to
        /// fall back to what it already has.
        /// </summary>
        private const string Down = "http://127.0.0.1:1/";
        /// <summary>
        /// Climbs four folders up from the test binaries' folder to the stubs folder; game.exe used
        /// by the Play test is taken from here.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        // The site stand-in for these tests is a folder, read through a file:// address.
        private static string Site(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "evderio-site");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), text);
            // Uri.AbsoluteUri gives no trailing slash for a folder, so one is added so file names
            // can be appended to the feed.
            return new Uri(dir).AbsoluteUri + "/";
        }
        private static void Write(string name, string json) { Directory.CreateDirectory(RuntimeData.Root); File.WriteAllText(Path.Combine(RuntimeData.Root, name), json); }
        private static string Logged(string name, Action act)
        {
            string log = Path.Combine(Path.GetTempPath(), name);
            // Removes any log left by an earlier run so only output from act is read.
            File.Delete(log);
            act();
            // Polls for up to 50 × 100 ms = 5 s; if the log never appears, ReadAllText throws and
            // the test fails.
            for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            return File.ReadAllText(log).Trim();
        }

        [Fact]
        public void UpdateCheckStartsNothingUnlessTheSiteIsNewer()
        {
            RuntimeData.Feed = Site("version.txt", "2.0.3");
            Site("EvdeRio.exe", "");
            string update = Path.Combine(Path.GetTempPath(), "EvdeRio.exe");
            File.Delete(update);
            // As plain strings "2.0.3" sorts after "2.0.10", so expecting false here requires the
            // versions to be compared part by part as numbers.
            Assert.False(SelfUpdater.CheckAndStart("2.0.10"));
            Assert.False(SelfUpdater.CheckAndStart("2.0.3"));
            Assert.False(File.Exists(update));
            RuntimeData.Feed = Down;
            // Even a much older version must start nothing when the site cannot be reached.
            Assert.False(SelfUpdater.CheckAndStart("1.0"));
        }

        [Fact]
        public void EnsureFetchesTheSiteFilesAndKeepsThemWhenTheSiteIsDown()
        {
            RuntimeData.Feed = Site("servers.json", "{\"project\":\"Горизонт\"}");
            RuntimeData.Ensure();
            RuntimeData.Feed = Down;
            // The second Ensure gets no answer, and the assert below requires the file from the
            // first call to be kept.
            RuntimeData.Ensure();
            Assert.Equal("{\"project\":\"Горизонт\"}", File.ReadAllText(Path.Combine(RuntimeData.Root, "servers.json")));
        }

        [Fact]
        public void ShortcutPointsAtTheExe()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Created first so the shortcut can be written on accounts with no desktop folder.
            Directory.CreateDirectory(desktop);
            DesktopShortcut.Ensure();
            Assert.Contains("URL=file:///" + Application.ExecutablePath, File.ReadAllText(Path.Combine(desktop, "EvdeRio.url")));
        }

        [Fact]
        public void PlayStartsTheGameWithTheFirstServerAndThePlayerName()
        {
            Write("servers.json", "{\"servers\":[{\"ip\":\"127.0.0.1\",\"port\":7777},{\"ip\":\"127.0.0.1\",\"port\":7778}]}");
            Write("settings.json", "{\"playerName\":\"Tester\",\"gamePath\":\"" + Path.Combine(Stubs, "game.exe") + "\"}");
            using (LauncherForm form = new LauncherForm())
            {
                form.Show();
                // Of the two servers, only the first one's address and port 7777 are expected in
                // the arguments.
                Assert.Equal("-c -n Tester -h 127.0.0.1 -p 7777", Logged("game.log", form.Play));
            }
        }

        [Fact]
        public void LinkButtonsOpenTheirNonEmptyAddressesThroughTheShell()
        {
            Write("content.json", "{\"links\":{\"forum\":\"http://127.0.0.1:8000/forum\",\"shop\":\"\"}}");
            // Putting Stubs first on PATH makes programs there be found ahead of same-named ones
            // when started by name.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            using (LauncherForm form = new LauncherForm())
            {
                form.Show();
                Button[] buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();
                // The empty "shop" address must give no button, so the forum button sits at index
                // 1.
                Assert.Equal(new[] { "Играть", "Форум" }, buttons.Select(b => b.Text));
                Assert.Equal("http://127.0.0.1:8000/forum", Logged("explorer.log", buttons[1].PerformClick));
            }
        }

        [Fact]
        public void SettingsEditedInTheGridAreSavedWhenTheWindowCloses()
        {
            // Deleting the file first means the assert can only pass through the save done on
            // close.
            File.Delete(Path.Combine(RuntimeData.Root, "settings.json"));
            LauncherForm form = new LauncherForm();
            form.Show();
            ((SettingsDocument)form.Controls.OfType<PropertyGrid>().Single().SelectedObject).playerName = "Tester";
            form.Close();
            Assert.Contains("\"playerName\":\"Tester\"", File.ReadAllText(Path.Combine(RuntimeData.Root, "settings.json")));
        }
    }
}
