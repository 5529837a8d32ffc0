/*
 * Gathers what the test classes share: a log4net memory appender that receives every log event,
 * one STA background thread that runs queued UI work in turn, preference reset, temp folders,
 * condition polling, lookup and killing of BTSync_x64 processes, a free loopback port and starting
 * Hub.exe under mono. The static constructor runs before any member is first used, so logging and
 * the UI thread exist before a test logs or queues work.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using log4net.Appender;
using Microsoft.Win32;
using Xunit;

// The parts share the registry, the engine's process name and static preferences.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.dorsator.sync.tests
{
    static class Helpers
    {
        public static readonly MemoryAppender Log = new MemoryAppender();
        public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// OnUiThread adds to this queue, and the UI thread takes the items one at a time in order.
        /// </summary>
        private static readonly BlockingCollection<Action> ui_work = new BlockingCollection<Action>();

        static Helpers()
        {
            log4net.Config.BasicConfigurator.Configure(Log);
            // GetConsumingEnumerable blocks while the queue is empty and, since nothing completes
            // adding, the loop never ends; IsBackground keeps it from holding the process open.
            var ui_thread = new Thread(() => { foreach (Action work in ui_work.GetConsumingEnumerable()) work(); });
            ui_thread.IsBackground = true;
            // The apartment state has to be set before Start, and WinForms dialogs need STA.
            ui_thread.SetApartmentState(ApartmentState.STA);
            ui_thread.Start();
        }

        /// <summary>
        /// Mono's WinForms marshals every post to the first thread that made a control, so each form of
        /// the tests runs on one UI thread, in turn.
        /// </summary>
        public static Task OnUiThread(Action action)
        {
            // The action's exception is stored in the task instead of escaping, so the UI thread
            // keeps running and the caller's Wait rethrows it.
            var done = new TaskCompletionSource<bool>();
            ui_work.Add(() => {
                try { action(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        /// <summary>Forgets every preference, in the registry and in memory.</summary>
        public static void ResetPreferences()
        {
            // false keeps a missing key from throwing; the fields below go back to the defaults
            // that first-start tests expect to see written, such as hub.example and 60.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dorsator", false);
            UserPreferences.pref_endpoint = "hub.example";
            UserPreferences.pref_syncFreq = 60;
            UserPreferences.pref_syncAutomatically = true;
            UserPreferences.pref_launchAtStartup = true;
            UserPreferences.pref_synclogging = false;
            UserPreferences.pref_syncui = false;
            UserPreferences.pref_credsVerified = false;
            UserPreferences.pref_email = "";
            UserPreferences.pref_password = "";
            DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.UNINITIALIZED;
            Log.Clear();
        }

        public static string TempFolder()
        {
            // A new GUID per call gives each caller its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "dorsator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static bool LogHas(string text)
        {
            return Log.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 200 ms until the deadline and checks once more after it, so 20 seconds
            // allow about a hundred checks and a condition met at the last moment still counts.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition()) return true;
            }
            return condition();
        }

        public static int[] EnginePids()
        {
            return Process.GetProcessesByName("BTSync_x64").Select(p => p.Id).ToArray();
        }

        public static void KillEngines()
        {
            foreach (Process p in Process.GetProcessesByName("BTSync_x64"))
            {
                p.Kill();
                p.WaitForExit(3000);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released so a
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the hub's stand-in; the caller kills it.</summary>
        public static Process StartHub(out string endpoint)
        {
            endpoint = String.Format("http://127.0.0.1:{0}", FreePort());
            // The trailing slash makes endpoint + "/" a valid HttpListener prefix, which Hub takes
            // from its first argument.
            Process hub = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" {1}/", Path.Combine(OutDir, "Hub.exe"), endpoint))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Hub prints its first line only after the listener has started, so reading it waits
            // until requests can be served.
            hub.StandardOutput.ReadLine();
            return hub;
        }
    }
}
