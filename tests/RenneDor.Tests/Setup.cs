/*
 * Gives each test a temporary user: a root folder holding the served files and a working folder,
 * with XDG_CONFIG_HOME and XDG_DESKTOP_DIR pointing inside it. The working folder becomes the
 * current directory, and the Jobbook registry tree is cleared. An HttpListener on a free loopback
 * port serves files from the served folder. Publish fills that folder, Run calls RenneDorApp in
 * process and answers its message boxes, and RunExe starts the real executable. The environment
 * variables, the current directory and the registry are shared by the whole process, which is why
 * test parallelization is turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MelleRix.RenneDor.Extensions;
using Microsoft.Win32;
using RenneDor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneDor.Tests
{
    /// <summary>
    /// A user's folders, an update server on 127.0.0.1 and a way to run RenneDor's Main against them.
    /// </summary>
    public sealed class Setup : IDisposable
    {
        /// <summary>
        /// Closed by Stop, which also ends the Serve loop.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();

        public Setup()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "rennedor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Served);
            Directory.CreateDirectory(this.Work);
            // AppFolder and DesktopIcon expect the app folder and the desktop to follow these
            // variables.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(this.Root, "Desktop"));
            // MenuFolder lies under the working folder, so the start menu shortcuts must be
            // created relative to the current directory.
            Directory.SetCurrentDirectory(this.Work);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelleRix\Jobbook", false);
            RenneDorApp.TestVersionEnabled = false;

            // Binding port 0 makes the system pick a free port; the probe is stopped so the
            // listener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            this._listener.Prefixes.Add(this.Url + "/");
            this._listener.Start();
            // A background thread does not keep the process alive once the tests are done.
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public string AppFolder => Path.Combine(this.Root, "config", "JobBook");
        public string DesktopIcon => Path.Combine(this.Root, "Desktop", "Job Book.lnk");
        public string MenuFolder => Path.Combine(this.Work, "Programs", "MelleRix Communications");
        public string Root { get; }
        public string Served => Path.Combine(this.Root, "served");
        public int ServerDelay { get; set; }
        public string Started => Path.Combine(this.AppFolder, "prod", "JobBook", "started.txt");
        public string Url { get; }
        public string Work => Path.Combine(this.Root, "work");

        /// <summary>
        /// The JobBook.exe built beside the tests, packed into each published archive.
        /// </summary>
        public static string JobBookExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JobBook.exe");

        public void Dispose()
        {
            this.Stop();
            // The current directory lies under Root, so it is moved away before the folder is
            // deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(this.Root, true);
        }

        /// <summary>Packs the versions and writes versions.xml as the update server has it.</summary>
        public void Publish(string active, string test = "", string testers = "", params string[] versions)
        {
            var entries = "";
            foreach (var version in versions.Concat(new[] { active, test }).Where(w => w.Is()).Distinct())
            {
                var name = "jobbook-desktop-" + version + ".zip";
                var path = Path.Combine(this.Served, name);
                // An archive that is already there is reused as it stands, and its size and hash
                // are read again below.
                if (!File.Exists(path))
                {
                    using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    {
                        zip.CreateEntryFromFile(JobBookExe, "JobBook/JobBook.exe");
                        using (var writer = new StreamWriter(zip.CreateEntry("JobBook/version.txt").Open()))
                        {
                            writer.WriteLine(version);
                        }
                    }
                }
                // Size and hash come from the bytes on disk, so an archive changed after Publish
                // no longer matches its entry.
                var data = File.ReadAllBytes(path);
                entries += string.Format("<version version=\"{0}\" archive_name=\"{1}\" size=\"{2}\" hash=\"{3}\" />",
                    version, name, data.Length, CryptoHelper.Sha256HashToBase64(data));
            }
            File.WriteAllText(Path.Combine(this.Served, "versions.xml"), string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<version_manifest active_version=\"{0}\" test_version=\"{1}\">{2}<testers>{3}</testers></version_manifest>",
                active, test, entries, testers.Is() ? "<loginname>" + testers + "</loginname>" : ""));
        }

        /// <summary>
        /// Runs RenneDor as Main does after its start (the test host has no entry assembly for Main);
        /// each message box it shows is answered, and its caption returned.
        /// </summary>
        public List<string> Run(DialogResult answer, params string[] args)
        {
            var captions = new List<string>();
            var ticks = 0;
            // A Windows Forms timer ticks on the thread that runs the message loop, so it also
            // fires while a modal message box waits.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Each modal form is counted as a shown box and closed with the given
                        // answer.
                        if (form.Modal)
                        {
                            captions.Add(form.Text);
                            form.DialogResult = answer;
                        }
                        else if (++ticks > 1200)
                        {
                            form.Close();
                        }
                    }
                };
                timer.Start();
                new RenneDorApp().Run(args);
            }
            return captions;
        }

        public List<string> Run(params string[] args)
        {
            // Points RenneDor at this server and answers every box with OK.
            return this.Run(DialogResult.OK, new[] { "/url", this.Url }.Concat(args).ToArray());
        }

        /// <summary>Runs RenneDor.exe under Mono as a user does, with this user's folders.</summary>
        public int RunExe(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenneDor.exe");
            // Runs under mono from the working folder, so the menu shortcuts land where MenuFolder
            // looks.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" /url " + this.Url + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                WorkingDirectory = this.Work
            };
            using (var process = Process.Start(info))
            {
                // After 60 seconds the process is killed, and its exit code is returned either
                // way.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                return process.ExitCode;
            }
        }

        /// <summary>The lines the stand-in Job Book wrote when started, waiting a while for them.</summary>
        public static string[] StartedLines(string file, bool expected = true)
        {
            // When lines are expected, the file is polled for up to 100 × 100 ms, then 200 ms more
            // so every line has been written.
            for (var i = 0; i < 100 && expected && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            // When no start is expected, a full second passes first so a late start still shows
            // up.
            Thread.Sleep(expected ? 200 : 1000);
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public void Stop()
        {
            this._listener.Close();
        }

        private void Serve()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Stop closes the listener, and that ends the thread.
                try
                {
                    context = this._listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request runs on the thread pool, so ServerDelay holds back every answer
                // without blocking the next request.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(this.ServerDelay);
                    // The URL path is read as a file path under Served, so "/versions.xml" gives
                    // that file, and a missing file gives 404.
                    var path = Path.Combine(this.Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                    try
                    {
                        if (File.Exists(path))
                        {
                            var data = File.ReadAllBytes(path);
                            context.Response.ContentLength64 = data.Length;
                            context.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // the client went away
                    }
                });
            }
        }
    }
}
