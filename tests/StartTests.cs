/*
 * Tests the WinSparkle wrapper's native calls and a full run of Program.Main against Hub.exe and
 * the engine. The updater test sets the wrapper's private shim object by reflection and points
 * file descriptor 2 at a file through libc, so the native library's stderr lines can be read back
 * and compared. The program test runs Main on the shared UI thread with an email, password and
 * endpoint, waits for the engine's folders.json to list both recipe folders, then clicks the tray
 * menu through WhenIdle, which runs each click on Main's message loop while the test thread
 * blocks. Dispose kills any engine left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace com.dorsator.sync.tests
{
    /// <summary>The updater shim and the program's start.</summary>
    public class StartTests : IDisposable
    {
        public StartTests()
        {
            Helpers.ResetPreferences();
        }

        public void Dispose()
        {
            Helpers.KillEngines();
        }

        /// <summary>
        /// Raw descriptor calls are needed because the native library writes to fd 2 itself, past
        /// Console.Error.
        /// </summary>
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int close(int fd);

        [Theory]
        [InlineData(null)]
        [InlineData("WinSparkle32")]
        public void UpdaterInitsWithTheAppcastChecksOnDemandAndCleansUp(string shim)
        {
            // With no shim named, this 64-bit process picks its own; the 32-bit shim is set by hand.
            FieldInfo chosen = typeof(WinSparkle).GetField("_winsparkle_object", BindingFlags.Static | BindingFlags.NonPublic);
            // A null field lets WinSparkle pick the shim for this process; otherwise the named
            // nested type is built with the appcast URL.
            chosen.SetValue(null, (shim == null) ? null : Activator.CreateInstance(
                typeof(WinSparkle).GetNestedType(shim, BindingFlags.NonPublic), "https://downloads.example/SyncW/sync_v2_win.xml"));
            // The native library writes to stderr: it is sent to a file for the calls.
            string file = Path.Combine(Helpers.TempFolder(), "stderr");
            // A copy of the original stderr, kept to put it back afterwards.
            int saved = dup(2);
            // The mode is octal 644, which Convert reads as 420 decimal: owner read-write, others
            // read.
            int to_file = open(file, 0x241 /* O_WRONLY | O_CREAT | O_TRUNC */, Convert.ToInt32("644", 8));
            // From here the native writes land in the file.
            dup2(to_file, 2);
            try
            {
                WinSparkle.UpdaterInit(false);
                WinSparkle.UpdaterCheckWithUI();
                WinSparkle.UpdaterStop();
            }
            finally
            {
                // Stderr is restored before the copies are closed, and the field is reset so later
                // calls pick their own shim.
                dup2(saved, 2);
                close(to_file);
                close(saved);
                chosen.SetValue(null, null);
            }

            // Exactly these four lines, in this order, for init, the check and the cleanup.
            Assert.Equal(new[] {
                "winsparkle: appcast url set to https://downloads.example/SyncW/sync_v2_win.xml",
                "winsparkle: init with appcast https://downloads.example/SyncW/sync_v2_win.xml",
                "winsparkle: check for updates with UI at https://downloads.example/SyncW/sync_v2_win.xml",
                "winsparkle: cleanup" }, File.ReadAllLines(file));
        }

        /// <summary>Runs action in the program's message loop, the next time it is idle.</summary>
        private static void WhenIdle(Action action)
        {
            var done = new ManualResetEventSlim();
            EventHandler once = null;
            // The handler removes itself first so the action runs only once, on the next Idle of
            // the loop that raises it.
            once = (sender, e) => { Application.Idle -= once; action(); done.Set(); };
            Application.Idle += once;
            // Waits up to 30 seconds; it blocks, so it is called from the test thread and never
            // from the UI thread.
            Assert.True(done.Wait(30000));
        }

        [Fact]
        public void ProgramSignsInSyncsTheRecipeAndAnswersItsTrayMenu()
        {
            // Removing the app data and both target folders keeps files from an earlier run from
            // satisfying the waits below.
            string app_data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsatorSync");
            string base_folder = UserPreferences.pref_dorsatorFolder;
            foreach (string folder in new[] { app_data, base_folder + "Documents", base_folder + "Photos" })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            string endpoint;
            Process hub = Helpers.StartHub(out endpoint);
            // Main is private, so it is found by reflection; the task completes when Main returns.
            Task main = Helpers.OnUiThread(() => typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new[] { "ada@example.com", "lovelace", endpoint } }));
            string folders = Path.Combine(app_data, "btsync_data_dir", "folders.json");
            string[] expected = { base_folder + "Documents", base_folder + "Photos" };
            try
            {
                // Up to 40 seconds for both folders to appear; on failure the whole log becomes
                // the message.
                Assert.True(Helpers.WaitFor(() => File.Exists(folders) && expected.SequenceEqual(
                    JArray.Parse(File.ReadAllText(folders)).Select(f => (string)f["dir"]).OrderBy(d => d)), 40),
                    String.Join("\n", Helpers.Log.GetEvents().Select(e => e.RenderedMessage)));
                Assert.True(File.Exists(Path.Combine(base_folder, "Photos", ".sync", "StreamsList")));
                Assert.True(File.Exists(Path.Combine(base_folder, "Photos", ".sync", "IgnoreList")));
                var tray_icon = (NotifyIcon)typeof(Program).GetField("tray_icon", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                Assert.True(Helpers.WaitFor(() => tray_icon.Text == "Syncing 2 folder(s)"));
                ToolStripItemCollection menu = tray_icon.ContextMenuStrip.Items;

                // menu[0] toggles: after one click it reads Resume and the engine stops, after the
                // next it reads Pause and one engine runs again.
                WhenIdle(() => menu[0].PerformClick());
                Assert.Equal("Resume", menu[0].Text);
                Assert.True(Helpers.WaitFor(() => Helpers.EnginePids().Length == 0));
                WhenIdle(() => menu[0].PerformClick());
                Assert.Equal("Pause", menu[0].Text);
                Assert.Single(Helpers.EnginePids());
                // menu[2] must make Main return within 30 seconds, leaving no engine running.
                WhenIdle(() => menu[2].PerformClick());

                Assert.True(main.Wait(30000));
                Assert.True(Helpers.WaitFor(() => Helpers.EnginePids().Length == 0));
            }
            finally
            {
                // The hub is killed even when an assert fails.
                hub.Kill();
            }
        }
    }
}
