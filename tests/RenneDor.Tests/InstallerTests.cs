/*
 * Tests each RenneDor job end to end. Setup publishes zipped versions and a versions.xml on a
 * local HTTP server; the installer then runs in process, answering its message boxes, or once as
 * RenneDor.exe. After that the tests check the app folder, the shortcut files, the RenneDor
 * registry values and the lines the started Job Book appended to started.txt. Every test gets its
 * own Setup, and Dispose removes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using RenneDor;
using Xunit;

namespace RenneDor.Tests
{
    /// <summary>
    /// The jobs of RenneDor.exe, run through its Main against a server on 127.0.0.1.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with fresh folders, an
        /// empty registry tree and its own server.
        /// </summary>
        private readonly Setup _setup = new Setup();

        public void Dispose()
        {
            this._setup.Dispose();
        }

        [Fact]
        public void InstallsRecordsMakesShortcutsStartsAndRemovesStaleZips()
        {
            this._setup.Publish("1.0.0.0", "1.2.0.0");
            Directory.CreateDirectory(this._setup.AppFolder);
            // An older archive left in the app folder must be removed by the install.
            File.WriteAllText(Path.Combine(this._setup.AppFolder, "jobbook-desktop-0.9.0.0.zip"), "old");

            // Only this test runs the real executable, so the exit code is checked instead of
            // message-box captions.
            Assert.Equal(0, this._setup.RunExe());

            Assert.Equal(new[] { "1.0.0.0 go" }, Setup.StartedLines(this._setup.Started));
            Assert.Equal("1.0.0.0", RenneDorApp.GetFromRegistry("RenneDor", "ActiveVersion"));
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenneDor.exe"), RenneDorApp.GetFromRegistry("RenneDor", "ExeLocation"));
            // Shortcuts are text files of Key=value lines, so the target can be read back
            // directly.
            Assert.Contains("Target=" + Path.Combine(this._setup.AppFolder, "prod", "JobBook", "JobBook.exe"), File.ReadAllLines(this._setup.DesktopIcon));
            Assert.Equal(
                new[] { "Job Book.lnk", "Repair Job Book.lnk", "Uninstall Job Book.lnk", "Update Job Book.lnk" },
                Directory.GetFiles(this._setup.MenuFolder).Select(Path.GetFileName).OrderBy(o => o));
            Assert.Contains("Arguments=/uninstall", File.ReadAllLines(Path.Combine(this._setup.MenuFolder, "Uninstall Job Book.lnk")));
            // Only the archive of the installed version is kept.
            Assert.Equal(new[] { "jobbook-desktop-1.0.0.0.zip" }, Directory.GetFiles(this._setup.AppFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void NoRunInstallsWithoutStarting()
        {
            this._setup.Publish("1.0.0.0");

            // An empty caption list means no message box appeared.
            Assert.Empty(this._setup.Run("/norun"));

            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(this._setup.AppFolder, "prod", "JobBook", "version.txt")).Trim());
            Assert.Equal("1.0.0.0", RenneDorApp.GetFromRegistry("RenneDor", "ActiveVersion"));
            // Passing false makes StartedLines wait a full second, so a late start would still be
            // seen.
            Assert.Empty(Setup.StartedLines(this._setup.Started, false));
        }

        [Fact]
        public void UpdatesAnOlderVersionAndDownloadsNothingWhenCurrent()
        {
            this._setup.Publish("1.0.0.0");
            this._setup.Run("/norun");
            this._setup.Publish("1.1.0.0", "", "", "1.0.0.0");

            Assert.Empty(this._setup.Run());
            Assert.Equal(new[] { "1.1.0.0 go" }, Setup.StartedLines(this._setup.Started));

            // With the archive gone from the server and from the app folder, any download would
            // fail; an empty caption list and a second start show that the current install needs
            // none.
            File.Delete(Path.Combine(this._setup.Served, "jobbook-desktop-1.1.0.0.zip"));
            File.Delete(Path.Combine(this._setup.AppFolder, "jobbook-desktop-1.1.0.0.zip"));
            Assert.Empty(this._setup.Run());
            Assert.Equal(new[] { "1.1.0.0 go", "1.1.0.0 go" }, Setup.StartedLines(this._setup.Started));
            Assert.False(File.Exists(Path.Combine(this._setup.AppFolder, "jobbook-desktop-1.1.0.0.zip")));
        }

        [Fact]
        public void ATesterGetsTheTestVersion()
        {
            // The current login name is listed as a tester, so the test version is chosen over the
            // active one.
            this._setup.Publish("1.0.0.0", "1.2.0.0", Environment.UserName);

            Assert.Empty(this._setup.Run());

            Assert.Equal(new[] { "1.2.0.0 go" }, Setup.StartedLines(this._setup.Started));
            Assert.Equal("1.2.0.0", RenneDorApp.GetFromRegistry("RenneDor", "ActiveVersion"));
        }

        [Theory]
        [InlineData("damaged")]
        [InlineData("unreachable")]
        [InlineData("slow")]
        public void AnErrorIsShownAndNothingStarts(string fault)
        {
            this._setup.Publish("1.0.0.0");
            // Every fault must end in one message box captioned "Error".
            var args = new[] { "/timeout", "1" };
            if (fault == "damaged")
            {
                // An extra byte changes both the size and the hash that versions.xml gives for the
                // archive.
                File.AppendAllText(Path.Combine(this._setup.Served, "jobbook-desktop-1.0.0.0.zip"), "x");
            }
            else if (fault == "unreachable")
            {
                this._setup.Stop();
            }
            else
            {
                // The server waits 3000 ms before each answer, which the test expects to exceed
                // "/timeout 1".
                this._setup.ServerDelay = 3000;
            }

            Assert.Equal(new[] { "Error" }, this._setup.Run(args));

            // A failed install must leave no program folder, no archive and an empty
            // ActiveVersion.
            Assert.False(Directory.Exists(Path.Combine(this._setup.AppFolder, "prod", "JobBook")));
            Assert.False(File.Exists(Path.Combine(this._setup.AppFolder, "jobbook-desktop-1.0.0.0.zip")));
            Assert.Equal("", RenneDorApp.GetFromRegistry("RenneDor", "ActiveVersion"));
        }

        [Fact]
        public void RepairClearsTheInstallAndInstallsAgain()
        {
            this._setup.Publish("1.0.0.0");
            this._setup.Run("/norun");
            var prod = Path.Combine(this._setup.AppFolder, "prod", "JobBook");
            // A stray file, a cache file, a data folder, a saved setting and a deleted desktop
            // icon are all things a repair is expected to undo.
            File.WriteAllText(Path.Combine(prod, "left.txt"), "");
            File.WriteAllText(Path.Combine(this._setup.AppFolder, "cache_jobs.xml"), "");
            Directory.CreateDirectory(Path.Combine(this._setup.AppFolder, "data_jobs"));
            RenneDorApp.SaveToRegistry("Settings", "Theme", "dark");
            File.Delete(this._setup.DesktopIcon);

            Assert.Empty(this._setup.Run("/repair", "/norun"));

            Assert.False(File.Exists(Path.Combine(prod, "left.txt")));
            Assert.True(File.Exists(Path.Combine(prod, "version.txt")));
            Assert.False(File.Exists(Path.Combine(this._setup.AppFolder, "cache_jobs.xml")));
            Assert.False(Directory.Exists(Path.Combine(this._setup.AppFolder, "data_jobs")));
            // The saved Settings value must read as the empty default after the repair.
            Assert.Equal("", RenneDorApp.GetFromRegistry("Settings", "Theme"));
            Assert.Equal("1.0.0.0", RenneDorApp.GetFromRegistry("RenneDor", "ActiveVersion"));
            Assert.True(File.Exists(this._setup.DesktopIcon));
        }

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void UninstallAsksThenRemovesShortcutsAndFolders(DialogResult answer)
        {
            this._setup.Publish("1.0.0.0");
            this._setup.Run("/norun");
            // A RenneDor folder inside the app folder; uninstall must remove it too.
            var installer = Path.Combine(this._setup.AppFolder, "RenneDor");
            Directory.CreateDirectory(installer);

            // The given answer goes to every message box, so No stops after the confirmation,
            // while Yes goes on to a second box captioned with the company name.
            var captions = this._setup.Run(answer, "/uninstall");

            var kept = answer == DialogResult.No;
            Assert.Equal(kept ? new[] { "Confirmation" } : new[] { "Confirmation", "MelleRix Communications" }, captions);
            Assert.Equal(kept, File.Exists(this._setup.DesktopIcon));
            Assert.Equal(kept, Directory.Exists(this._setup.MenuFolder));
            Assert.Equal(kept, Directory.Exists(Path.Combine(this._setup.AppFolder, "prod")));
            Assert.Equal(kept, Directory.Exists(installer));
        }

        [Fact]
        public void RunFromStartsJobbookFromTheFolderGiven()
        {
            this._setup.Publish("1.0.0.0");
            var folder = Path.Combine(this._setup.Root, "build");
            Directory.CreateDirectory(folder);
            // The copy is named "Jobbook.exe" and reports "dev", so its lines cannot be mistaken
            // for the installed Job Book's.
            File.Copy(Setup.JobBookExe, Path.Combine(folder, "Jobbook.exe"));
            File.WriteAllText(Path.Combine(folder, "version.txt"), "dev");

            Assert.Empty(this._setup.Run("/runfrom", folder));

            Assert.Equal(new[] { "dev go" }, Setup.StartedLines(Path.Combine(folder, "started.txt")));
            Assert.Empty(Setup.StartedLines(this._setup.Started, false));
        }

        [Fact]
        public void IconsMakesTheDesktopIconAgain()
        {
            this._setup.Publish("1.0.0.0");
            this._setup.Run("/norun");
            File.Delete(this._setup.DesktopIcon);

            // A plain run does not recreate a deleted desktop icon; only "/icons" does.
            this._setup.Run("/norun");
            Assert.False(File.Exists(this._setup.DesktopIcon));

            this._setup.Run("/icons", "/norun");
            Assert.True(File.Exists(this._setup.DesktopIcon));
        }

        [Fact]
        public void RegistryKeepsValuesAndGivesTheDefaultForMissingOnes()
        {
            RenneDorApp.SaveToRegistry("Tests", "Key", "value");

            Assert.Equal("value", RenneDorApp.GetFromRegistry("Tests", "Key"));
            // A missing value, and a missing section, give back the default that was passed in.
            Assert.Equal("none", RenneDorApp.GetFromRegistry("Tests", "Other", "none"));
            Assert.Equal("def", RenneDorApp.GetFromRegistry("Nothing", "Key", "def"));
        }
    }
}
