/*
 * Installs, repairs, uninstalls and launches a desktop app for the current Windows user. Main
 * installs a certificate check, records the installer's path in the registry and calls Run. Run
 * parses switches, makes sure the app and prod folders exist, and shows Form1 with the URL and
 * manifest timeout. When the form closes without an error, Form_Closed takes its manifest and
 * RunApp does the rest: it records the active version, creates shortcuts, starts the executable
 * and deletes archives the manifest no longer lists. _firstInstall is set during switch parsing or
 * folder creation and decides whether a desktop shortcut is made.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using MelleRix.RenneDor;
using MelleRix.RenneDor.Extensions;
using MelleRix.Common.Types.Installer;
using NLog;


namespace RenneDor
{
    public class RenneDorApp
    {
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
         
        // The base installer folder to install to.
        public const string APP_FOLDER_NAME = "JobBook";
        // The default url.
        public const string DEFAULT_URL = @"https://jobbook.example/setup";
        // This installer version.
        public const string INSTALLER_VERSION = "2.0";
        public const string JOBBOOK_APP_GUID = "ce5cb0ab-e83f-4637-b742-ef41884178ad";
        // The manifest name.
        public const string MANIFEST_FILE_NAME = "versions.xml";
        // The prod folder within the app name folder.
        public const string PROD_FOLDER_NAME = "prod";

        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        // Logger
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        // Test mode
        public static bool TestVersionEnabled { get; set; }
        /// <summary>
        /// Set by /icons, by /repair, or when CheckDirectory has to create a folder.
        /// CreateShortcuts reads it to decide on the desktop shortcut.
        /// </summary>
        private bool _firstInstall = false;
        /// <summary>
        /// Empty means the executable is launched from the prod folder. /runfrom replaces this with
        /// a directory that holds the executable.
        /// </summary>
        private string _runFrom = "";
        private string _url = "";


        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region ---------- getters/setters ----------

        public string AppFolder { get; set; } = "";

        /// <summary>
        /// Stays null until Form_Closed copies it from the form. RunApp and CleanupFiles
        /// dereference it, so they must only run after that copy.
        /// </summary>
        public VersionManifest Manifest { get; set; }

        /// <summary>
        /// With /norun, RunApp still records the version, creates shortcuts and cleans up archives;
        /// only the process start is skipped.
        /// </summary>
        public bool NoRun { get; set; } = false;

        public string Url
        {
            get => _url;
            set => _url = value;
        }

        #endregion

        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region ---------- registry ----------

        public static string GetFromRegistry(string folder, string key, string defaultValue = "")
        {
            string keyValue = null;
            // Returns defaultValue when the subkey or the value is missing, and also when the
            // value is not a string. For example, a DWORD value makes the as-cast yield null.
            var reg = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Default)
                .OpenSubKey(@"Software\MelleRix\Jobbook\" + folder, true);
            if (reg != null)
            {
                keyValue = reg.GetValue(key) as string;
                reg.Close();
            }
            if (keyValue == null)
            {
                return defaultValue;
            }
            return keyValue;
        }

        /// <summary>
        /// Creates each missing level of the key path with CreateSubKey, then closes the keys
        /// innermost first. An empty or null folder writes the value directly on the app key
        /// instead of on a child key.
        /// </summary>
        public static void SaveToRegistry(string folder, string key, string value)
        {
            var reg = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Default)
                .OpenSubKey(@"Software", true);
            if (reg != null)
            {
                var swKey = reg.CreateSubKey("MelleRix");
                if (swKey != null)
                {
                    var swJobBookKey = swKey.CreateSubKey("Jobbook");
                    if (swJobBookKey != null)
                    {
                        if (string.IsNullOrEmpty(folder))
                        {
                            swJobBookKey.SetValue(key, value);
                        }
                        else
                        {
                            var childKey = swJobBookKey.CreateSubKey(folder);
                            if (childKey != null)
                            {
                                childKey.SetValue(key, value);
                                childKey.Close();
                            }
                        }
                        swJobBookKey.Close();
                    }
                    swKey.Close();
                }
                reg.Close();
            }
        }

        #endregion

        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region ---------- private ----------
        private static bool CertCallback(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslpolicyerrors)
        {
            // Accepts a server certificate only when the platform reported no SSL policy errors.
            return sslpolicyerrors == SslPolicyErrors.None;
        }
        

        internal static string GetAppVersion(string appExecutable)
        {
            var version = "";
            // Expects version.txt beside the executable; exceptions from ReadAllLines reach the
            // caller. An empty file gives "".
            var lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(appExecutable), "version.txt"));
            if (lines.Length > 0)
            {
                version = lines[0].Trim();
            }
            return version;
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Assigned process-wide before Run and the form start any network work, so their
            // ServicePointManager-based HTTPS requests use this check.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = RenneDorApp.CertCallback;

            try
            {
                Log.Info(@"==========================================================================================================");
                // Stored before Run, so the location is recorded even if installation fails later.
                var exeFile = Assembly.GetEntryAssembly().Location;
                RenneDorApp.SaveToRegistry("RenneDor", "ExeLocation", exeFile);
                var app = new RenneDorApp();
                app.Run(args);
            }
            catch (System.Exception e)
            {
                // Every exception from the setup steps or from Run ends here as a message box and
                // is not rethrown, so the process then exits normally.
                MessageBox.Show(e.Message, "Error");
            }
        }
        public void Run(string[] args)
        {
            Log.Debug(@"Installer version " + RenneDorApp.INSTALLER_VERSION);

            // Get the app folder.
            this.AppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_FOLDER_NAME);
            Log.Debug(@"AppFolder set to " + this.AppFolder);

            var url = "";
            var timeout = "30";

            // Switches are matched case-insensitively and in argument order. /uninstall returns
            // immediately, so no folders are created, no form is shown and later switches are
            // ignored. /repair runs its cleanup at the moment it is reached while parsing.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == "/uninstall")
                {
                    this.UninstallJobBook();
                    return;
                }
                else if (args[i].ToLower() == "/icons")
                {
                    this._firstInstall = true;
                }
                else if (args[i].ToLower() == "/norun")
                {
                    this.NoRun = true;
                }
                else if (args[i].ToLower() == "/repair")
                {
                    // The repair deletes the prod folder and data here; the CheckDirectory calls
                    // after the loop recreate the folders.
                    this._firstInstall = true;
                    this.DoRepair();
                }
                else
                {
                    // Each value switch consumes the following argument and is ignored when it is
                    // last. The three checks run one after another on the same index, so a
                    // consumed value can itself match a later check: with /url /timeout 5, url
                    // becomes "/timeout" and timeout becomes "5".
                    if (args[i].ToLower() == "/url" && args.Length > i + 1)
                    {
                        ++i;
                        url = args[i];
                    }
                    if (args[i].ToLower() == "/timeout" && args.Length > i + 1)
                    {
                        ++i;
                        timeout = args[i];
                    }
                    if (args[i].ToLower() == "/runfrom" && args.Length > i + 1)
                    {
                        ++i;
                        this._runFrom = args[i];
                    }
                }
                
            }
            // Runs after parsing so that folders removed by /repair exist again; creating either
            // folder counts as a first install.
            this.CheckDirectory(this.AppFolder);
            this.CheckDirectory(Path.Combine(this.AppFolder, PROD_FOLDER_NAME));

            var form1 = new Form1();
            form1.AppFolder = this.AppFolder;
            form1.Url = url;
            // The timeout string (default "30") goes through the ToInt32 extension with 15 as its
            // argument.
            form1.ManifestTimeout = timeout.ToInt32(15);

            // The handler is attached before Application.Run, which blocks until the form closes;
            // the handler then launches the app.
            form1.Closed += this.Form_Closed;
            Application.Run(form1);
        }

        private void CheckDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                this._firstInstall = true;
            }
        }
        private void CleanupFiles()
        {
            Log.Debug("CleanupFiles");
            var info = new DirectoryInfo(this.AppFolder);
            // Keeps only entries whose names match the archive pattern, then deletes any entry
            // that no manifest VersionInfo names as its ArchiveName. For example, an archive left
            // from a version no longer listed is removed.
            var files = info.GetFileSystemInfos()
                .Where(w => w.Name.RegTestIgnoreCase(@"^jobbook-desktop.*zip$"))
                .ToList();
            foreach (var file in files)
            {
                if (this.Manifest.Versions.Any(a => a.ArchiveName == file.Name))
                {
                    continue;
                }
                try
                {
                    Log.Debug("Removing old file " + file.Name + ".");
                    File.Delete(file.FullName);
                }
                catch (System.Exception e)
                {
                    // A failed delete is logged and the loop moves on to the next file.
                    Log.Error(e, "Could not delete " + file.Name + ".");
                }
            }
        }

        
        private void CreateShortcut(string name, string exe, string iconPath, string hotKey, string args)
        {
            // Only a missing .lnk is written, so an existing shortcut keeps its old target, hotkey
            // and arguments. The parent folder is created first because saving into a missing
            // folder would fail.
            if (!File.Exists(iconPath))
            {
                Log.Debug("Creating shortcut for " + name);
                // make sure the target directory exists
                var folder = Path.GetDirectoryName(iconPath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // create the windows script shell instance
                var shell = new WshShell();
                // create the shortcut 
                var shellCut = (IWshShortcut)shell.CreateShortcut(iconPath);
                shellCut.Description = name;
                // the location of the app
                shellCut.TargetPath = exe;
                // the key to launch the app
                if (hotKey.Is())
                {
                    shellCut.Hotkey = hotKey;
                }
                // the args for the link
                if (args.Is())
                {
                    shellCut.Arguments = args;
                }
                shellCut.Save();
            }
        }
        private void CreateShortcuts()
        {
            var exe = Path.Combine(this.AppFolder, PROD_FOLDER_NAME, "JobBook", "JobBook.exe");
            var installerExe = Path.Combine(this.AppFolder, @"RenneDor", @"RenneDor.exe");
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "MelleRix Communications");
            // The desktop shortcut is made only on a first install. The start-menu shortcuts are
            // attempted on every run, but CreateShortcut skips any that already exist.
            if (this._firstInstall)
            {
                // create the basic desktop icon
                this.CreateShortcut("Job Book", exe, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), @"Job Book.lnk"), "", "");
            }
            // create the program menu icon and supporting programs
            this.CreateShortcut("Job Book", exe, Path.Combine(path, @"Job Book.lnk"), "Ctrl+Shift+J", "");
            // The installer shortcuts point at the RenneDor folder inside AppFolder and use the
            // switches Run parses: none, /repair or /uninstall.
            this.CreateShortcut("Update Job Book", installerExe, Path.Combine(path, @"Update Job Book.lnk"), "", "");
            this.CreateShortcut("Repair Job Book", installerExe, Path.Combine(path, @"Repair Job Book.lnk"), "", "/repair");
            this.CreateShortcut("Uninstall Job Book", installerExe, Path.Combine(path, @"Uninstall Job Book.lnk"), "", "/uninstall");

            // Remove the MelleRix Communications Inc folder.
            var oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "MelleRix Communications Inc");
            // Removes a start-menu folder with an older name. Failures are swallowed so they do
            // not stop the launch.
            if (Directory.Exists(oldPath))
            {
                try
                {
                    Directory.Delete(oldPath, true);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Deletes the desktop shortcut and the whole start-menu folder. Exceptions are not caught
        /// here and reach Main's message box.
        /// </summary>
        private void DeleteShortcuts()
        {
            var desktopIcon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), @"Job Book.lnk");
            if (File.Exists(desktopIcon))
            {
                File.Delete(desktopIcon);
            }
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "MelleRix Communications");
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        private void DoRepair()
        {
            Log.Debug("Running repair.");
            // Each cleanup step below has its own try block, so one failure is logged and the
            // remaining steps still run.
            if (!Directory.Exists(this.AppFolder))
            {
                Log.Debug("Nothing to repair.");
                return;
            }
            try
            {
                Log.Debug("Removing old prod and app folders.");
                var folderNames = new[] { PROD_FOLDER_NAME };
                foreach (var folderName in folderNames)
                {
                    var folder = Path.Combine(this.AppFolder, folderName);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Could not delete the jobbook folder(s).");
            }
            try
            {
                Log.Debug("Removing downloaded zip files.");
                var info = new DirectoryInfo(this.AppFolder);
                FileInfo[] files = info.GetFiles("*.zip");
                foreach (var file in files)
                {
                    // Only archives whose lower-cased name starts with the app prefix are removed;
                    // other zip files stay.
                    if (file.Name.ToLower().StartsWith("jobbook-desktop"))
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Could not delete the jobbook zips(s).");
            }
            try
            {
                Log.Debug("Removing cache files.");
                var info = new DirectoryInfo(this.AppFolder);
                var files = info.GetFiles("cache_*.xml");
                foreach (var file in files)
                {
                    File.Delete(file.FullName);
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Could not delete the jobbook cache files(s).");
            }
            try
            {
                Log.Debug("Removing offline data directories.");
                var info = new DirectoryInfo(this.AppFolder);
                var dirs = info.GetDirectories("data_*");
                foreach (var dir in dirs)
                {
                    Directory.Delete(dir.FullName, true);
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Could not delete the jobbook data dirs(s).");
            }
            // Deletes every subkey tree under the app's key, including the RenneDor subkey Main
            // has just written, while values stored directly on the key remain. RunApp writes
            // ActiveVersion back later.
            var key = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Default)
                                .OpenSubKey(@"Software\MelleRix\Jobbook", true);
            if (key != null)
            {
                Log.Debug("Deleting registry keys");
                var names = key.GetSubKeyNames();
                foreach (var n in names)
                {
                    Log.Debug("Deleting key " + n);
                    key.DeleteSubKeyTree(n, false);
                }
                key.Close();
            }
        }

        private void Form_Closed(object sender, EventArgs e)
        {
            Log.Debug("Form_Closed");
            // The cast relies on this handler being attached only to the Form1 created in Run.
            var form = (Form1)sender;
            var ex = form.Error;
            // When the form reports an error nothing is launched, and the process ends once
            // Application.Run returns.
            if (ex == null)
            {
                this.Manifest = form.Manifest;
                this.RunApp();
                return;
            }
        }

        private void RunApp()
        {
            try
            {
                Log.Debug("RunApp()");
                // this is the version from the app
                var version = this.Manifest.Versions.FirstOrDefault(f => f.Version == this.Manifest.ActiveVersion);
                if (version == null)
                {
                    MessageBox.Show("Missing info on the required version");
                    return;
                }

                // Written before the launch, so the registry names this version even if starting
                // the executable then fails.
                RenneDorApp.SaveToRegistry("RenneDor", "ActiveVersion", version.Version);

                var appExecutable = Path.Combine(this.AppFolder, PROD_FOLDER_NAME, "JobBook", "JobBook.exe");
                if (this._runFrom != "")
                {
                    // Overrides the prod path with the /runfrom directory plus the executable
                    // name.
                    appExecutable = Path.Combine(this._runFrom, "Jobbook.exe");
                }
                Log.Debug("appExecutable is " + appExecutable);

                // Create desktop and start menu shortcuts.
                this.CreateShortcuts();

                // Run the app.
                if (!this.NoRun)
                {
                    // The app is ready to run.
                    if (System.IO.File.Exists(appExecutable))
                    {
                        // Started directly, without the shell, with the single argument "go". The
                        // installer does not wait for the process to exit.
                        var process = new Process();
                        process.StartInfo.FileName = appExecutable;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.Arguments = "go";
                        process.Start();
                    }
                    else
                    {
                        // Jumps to the catch below, so CleanupFiles is skipped when the executable
                        // is missing.
                        throw new System.Exception("Could not find the executable.");
                    }
                }
                else
                {
                    Log.Debug("Not running the application as per command line.");
                }

                // Cleanup unused files.
                this.CleanupFiles();
            }
            catch (System.Exception e)
            {
                Log.Error(e, "");
                MessageBox.Show(e.Message, "Error");
            }
        }

        private void UninstallJobBook()
        {
            // Any answer other than Yes leaves everything untouched.
            var result = MessageBox.Show("Uninstall the Job Book?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }
            // Only the shortcuts, the prod folder and the installer folder are removed. AppFolder
            // itself, archives, cache files, data folders and registry values stay.
            this.DeleteShortcuts();
            var renneDor = Path.Combine(this.AppFolder, @"RenneDor");
            try
            {
                var folderNames = new[] { PROD_FOLDER_NAME };
                foreach (var folderName in folderNames)
                {
                    var folder = Path.Combine(this.AppFolder, folderName);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Could not delete the jobbook folder(s).");
            }
            try
            {
                // Delete the installer
                if (Directory.Exists(renneDor))
                {
                    Directory.Delete(renneDor, true);
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Could not delete the install folder.");
            }
            MessageBox.Show("The Job Book is now uninstalled.", "MelleRix Communications");
        }

        #endregion

    }

}
