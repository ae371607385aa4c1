/*
 * Installs the manifest's chosen build when the form is first shown, then closes the form. It
 * reads a version manifest from a base URL and switches to the test version for listed testers. It
 * skips the install when the installed JobBook.exe already reports that version. Otherwise it
 * downloads the archive unless a file of the expected size is present, checks size and SHA-256
 * hash, replaces the old install folder and extracts. Set AppFolder, Url and ManifestTimeout
 * before showing the form; afterwards, Manifest holds what was read and Error holds any failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelleRix.Common.Extensions;
using MelleRix.Common.Types.Installer;
using MelleRix.RenneDor.Extensions;
using NLog;
using RenneDor;

namespace MelleRix.RenneDor
{
    /// <summary>
    /// The window that fetches the manifest and installs the active version.
    /// </summary>
    public partial class Form1 : Form
    {
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        // Logger
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public Form1()
        {
            this.InitializeComponent();
        }

        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region ---------- getters/setters ----------

        public string AppFolder { get; set; } = "";

        /// <summary>
        /// Assigned here only by the Shown handler, when the install throws.
        /// </summary>
        public System.Exception Error { get; set; }

        public VersionManifest Manifest { get; set; }

        // The manifest timeout in seconds.
        public int ManifestTimeout { get; set; } = 30;

        /// <summary>
        /// When empty, InstallAsync falls back to RenneDorApp.DEFAULT_URL.
        /// </summary>
        public string Url { get; set; } = "";

        #endregion

        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region ---------- private ----------

        private async void Form1_Shown(object sender, EventArgs e)
        {
            // Because this is an async void event handler, every failure must be caught here. The
            // close below runs whether the install succeeded, returned early or failed.
            try
            {
                await this.InstallAsync();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "");
                this.Error = ex;
                MessageBox.Show(ex.Message, "Error");
            }
            this.Close();
        }

        private async Task InstallAsync()
        {
            var baseUrl = this.Url.Is() ? this.Url : RenneDorApp.DEFAULT_URL;
            // ReadManifest blocks on a synchronous response, so it runs on the thread pool and the
            // window stays responsive; the base URL gets its own "/" separator.
            var manifestText = await Task.Run(() => this.ReadManifest(baseUrl + "/" + RenneDorApp.MANIFEST_FILE_NAME));
            this.Manifest = manifestText.DeserializeFromXmlString<VersionManifest>();
            Log.Debug(this.Manifest.ToString());

            // This is a case-insensitive match of the Windows user name. The flag is only ever set
            // here, never cleared, so it may already be true from elsewhere.
            if (this.Manifest.Testers.Any(a => string.Equals(a, Environment.UserName, StringComparison.OrdinalIgnoreCase)))
            {
                RenneDorApp.TestVersionEnabled = true;
            }
            if (RenneDorApp.TestVersionEnabled && this.Manifest.TestVersion.Is())
            {
                // This overwrites ActiveVersion on the stored manifest, so callers reading
                // Manifest afterwards see the test version as active.
                this.Manifest.ActiveVersion = this.Manifest.TestVersion;
            }

            var version = this.Manifest.Versions.FirstOrDefault(f => f.Version == this.Manifest.ActiveVersion);
            if (version == null)
            {
                // If no entry matches the active version, the method returns silently and nothing
                // is installed, without reporting an error.
                return;
            }
            var appFolder = Path.Combine(this.AppFolder, RenneDorApp.PROD_FOLDER_NAME, "JobBook");
            // Both conditions are required: version.txt must exist and JobBook.exe must report
            // exactly the manifest's version.
            if (File.Exists(Path.Combine(appFolder, "version.txt"))
                && RenneDorApp.GetAppVersion(Path.Combine(appFolder, "JobBook.exe")) == version.Version)
            {
                Log.Debug("Version " + version.Version + " is installed.");
                return;
            }

            var archive = Path.Combine(this.AppFolder, version.ArchiveName);
            // An archive already on disk is reused when its length matches; its hash is checked
            // later in Unpack.
            if (!File.Exists(archive) || new FileInfo(archive).Length != version.FileSize)
            {
                this.statusLabel.Text = "Downloading Job Book " + version.Version + "...";
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) => this.progressBar.Value = e.ProgressPercentage;
                    // The awaited continuations resume on the UI thread, so the later status label
                    // updates are made from that thread.
                    await client.DownloadFileTaskAsync(baseUrl + "/" + version.ArchiveName, archive);
                }
            }
            this.statusLabel.Text = "Installing Job Book " + version.Version + "...";
            await Task.Run(() => this.Unpack(version, archive, appFolder));
        }

        private string ReadManifest(string url)
        {
            Log.Debug("Reading " + url);
            var request = WebRequest.Create(url);
            // The property is in seconds and the request wants milliseconds, so the default of 30
            // becomes 30000.
            request.Timeout = this.ManifestTimeout * 1000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private void Unpack(VersionInfo version, string archive, string appFolder)
        {
            // The damaged file is deleted before throwing so the next run downloads it again
            // instead of reusing it.
            if (new FileInfo(archive).Length != version.FileSize
                || CryptoHelper.Sha256HashToBase64(File.ReadAllBytes(archive)) != version.FileHash)
            {
                File.Delete(archive);
                throw new System.Exception("The download of " + version.ArchiveName + " is damaged.");
            }
            if (Directory.Exists(appFolder))
            {
                // ExtractToDirectory does not overwrite existing files, so the whole JobBook
                // folder is removed recursively first.
                Directory.Delete(appFolder, true);
            }
            // The archive is extracted into the parent production folder, so it is expected to
            // recreate the JobBook folder itself.
            ZipFile.ExtractToDirectory(archive, Path.Combine(this.AppFolder, RenneDorApp.PROD_FOLDER_NAME));
        }

        #endregion
    }
}
