/*
 * Signs the user in when started with credentials, then starts the sync engine, puts a tray icon
 * with Pause, update-check and Quit items on screen, and runs a Windows Forms message loop. A
 * thread-pool timer calls SyncRound once at start and, when automatic sync is on, again every
 * pref_syncFreq seconds. Each round fetches the hub's recipe and passes it to the engine.
 * lockRound is shared by rounds, the Pause item and Quit, so pausing or shutting down waits for a
 * running round to finish.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.dorsator.apiclient;
using log4net;

namespace com.dorsator.sync
{
    /// <summary>
    /// The tray program: signs in, starts the sync engine and keeps the user's folders in step with
    /// the hub's sync recipe.
    /// </summary>
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static SyncIF sync_if;
        private static NotifyIcon tray_icon;
        private static System.Threading.Timer round_timer;
        // token that keeps rounds from overlapping each other and a pause
        private static object lockRound = new object();

        /// <summary>
        /// Started as PROGRAM.exe [EMAIL PASSWORD [ENDPOINT]]: with EMAIL and PASSWORD it signs in first.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            UserPreferences.Initialize();
            WinSparkle.UpdaterInit(false);

            if (args.Length >= 2)
            {
                // A third argument overrides the stored endpoint; with only EMAIL and PASSWORD,
                // the saved one is used.
                string endpoint = (args.Length >= 3) ? args[2] : UserPreferences.pref_endpoint;
                VerifyCredentialsBox verify_box = new VerifyCredentialsBox(endpoint, args[0], args[1]);
                verify_box.ShowDialog();
                if (!verify_box.validated_credentials)
                {
                    // An empty reason means no error is shown; the program just exits without
                    // showing a message.
                    if (verify_box.validation_failed_reason.Length > 0)
                    {
                        log.Error(verify_box.validation_failed_reason);
                        MessageBox.Show(verify_box.validation_failed_reason);
                    }
                    // Every early return stops the updater that was started above, before leaving
                    // Main.
                    WinSparkle.UpdaterStop();
                    return;
                }
            }
            else if (DorsatorUtil.GlobalAppState.NEED_PASSWORD == DorsatorUtil.globalAppState)
            {
                string usage = "Sign in by starting the program as: DorsatorSync.exe EMAIL PASSWORD [ENDPOINT]";
                log.Error(usage);
                MessageBox.Show(usage);
                WinSparkle.UpdaterStop();
                return;
            }

            sync_if = new BTSyncIF(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsatorSync"));

            // The status delegate is called on a worker thread, so each update is posted to this
            // context and applied to the icon on the UI thread once Application.Run pumps
            // messages.
            SynchronizationContext ui_context = new WindowsFormsSynchronizationContext();
            ContextMenuStrip menu = new ContextMenuStrip();
            tray_icon = new NotifyIcon();
            tray_icon.Icon = Properties.Resources.talnetix_tray_icon;
            tray_icon.Text = "DorsatorSync";
            tray_icon.ContextMenuStrip = menu;
            sync_if.SetStatusUpdater((status_text) => ui_context.Post((state) => {
                // A NotifyIcon text holds at most 63 characters.
                tray_icon.Text = (status_text.Length > 63) ? status_text.Substring(0, 63) : status_text;
            }, null));

            ToolStripMenuItem pause_item = new ToolStripMenuItem("Pause");
            pause_item.Click += (sender, e) => {
                // Taking the lock makes the click wait for a running round, so the flag never
                // flips in the middle of one.
                lock (lockRound)
                {
                    sync_if.Paused = !sync_if.Paused;
                }
                pause_item.Text = sync_if.Paused ? "Resume" : "Pause";
            };
            menu.Items.Add(pause_item);
            menu.Items.Add("Check for updates", null, (sender, e) => WinSparkle.UpdaterCheckWithUI());
            menu.Items.Add("Quit", null, (sender, e) => {
                // The timer is disposed first so no new rounds are scheduled. The lock then waits
                // out any round already running before the engine shuts down.
                round_timer.Dispose();
                lock (lockRound)
                {
                    sync_if.Shutdown();
                }
                WinSparkle.UpdaterStop();
                tray_icon.Visible = false;
                Application.Exit();
            });
            tray_icon.Visible = true;

            // One round at the start, then one every SyncFrequency seconds while SyncAutomatically is on.
            round_timer = new System.Threading.Timer(SyncRound, null, 0,
                UserPreferences.pref_syncAutomatically ? UserPreferences.pref_syncFreq * 1000 : Timeout.Infinite);
            // For example, pref_syncFreq 60 gives a period of 60000 ms.
            Application.Run();
        }

        /// <summary>
        /// SyncRound: brings the engine's folders in line with the hub's recipe. A failing round is
        /// logged, and the next one tries again.
        /// </summary>
        private static void SyncRound(object state)
        {
            // TryEnter skips this tick instead of queueing it behind a round, a pause toggle or
            // Quit that already holds the lock.
            if (!Monitor.TryEnter(lockRound))
            {
                return;
            }
            try
            {
                if (sync_if.Paused)
                {
                    // Returning here still runs the finally block, so the lock is released.
                    return;
                }
                // The order matters: settings reach the engine before the recipe is turned into
                // jobs, and jobs exist before Sync runs.
                sync_if.UpdateSettingsFromUserPreferences(false);
                OhApi api = new OhApi(UserPreferences.pref_endpoint, UserPreferences.pref_email, UserPreferences.pref_password);
                SyncRecipeV1 sync_recipe = api.GetSyncRecipe(UserPreferences.pref_dorsatorFolder);
                // The job list and the watch list are always passed empty.
                sync_if.CreateOrEditJobsV1(api, new ArrayList(), sync_recipe, UserPreferences.pref_dorsatorFolder);
                sync_if.Sync(api, sync_recipe, new FSWatchlist());
            }
            catch (Exception exc)
            {
                log.Error("Sync round failed: " + exc.Message);
            }
            finally
            {
                // The lock is released whether the round succeeds, is paused or throws.
                Monitor.Exit(lockRound);
            }
        }
    }
}
