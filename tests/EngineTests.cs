/*
 * Exercises BTSyncIF against a running BTSync_x64 process by seeding the engine's files under the
 * data folder's btsync_data_dir and checking the config, folder list, logs and processes that
 * result. The constructor resets preferences and the log, and Dispose shuts down the test's
 * instance, removes the port registry key and kills every remaining engine process, so each test
 * starts with no engine and no stored port. EngineHolds writes folders.json as the engine's folder
 * list, EngineFolders reads it back as sorted "dir=secret" strings, and Recipe builds the
 * SyncRecipeV1 the jobs compare against, with target folders under base_folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.dorsator.apiclient;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace com.dorsator.sync.tests
{
    /// <summary>BTSyncIF's jobs, run against the engine's stand-in.</summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Registry key under HKEY_CURRENT_USER that holds the engine's listen_port; only the first
        /// test writes it, and Dispose deletes it with false so a missing key does not throw.
        /// </summary>
        private const string PortRegKey = @"SOFTWARE\Dorsator\DorsatorSync\BTSync";
        private readonly string data_folder = Helpers.TempFolder();
        /// <summary>
        /// Ends in a separator so base_folder + name is a child folder, the same form Recipe gives
        /// target_folder and the asserts use for their expected paths.
        /// </summary>
        private readonly string base_folder = Helpers.TempFolder() + Path.DirectorySeparatorChar;
        private BTSyncIF engine;

        public EngineTests()
        {
            Helpers.ResetPreferences();
        }

        public void Dispose()
        {
            // A live instance's worker would restart its engine under the next test.
            if (engine != null) engine.Shutdown();
            Registry.CurrentUser.DeleteSubKeyTree(PortRegKey, false);
            // Leaves no engine process behind, so the next test's process count starts at zero.
            Helpers.KillEngines();
        }

        private string Storage(string file)
        {
            return Path.Combine(data_folder, "btsync_data_dir", file);
        }

        /// <summary>
        /// Arguments alternate folder and secret, so EngineHolds("A", "S1", "B", "S2") writes
        /// [{dir: A, secret: S1}, {dir: B, secret: S2}]; the count must be even, and the file is
        /// replaced whole.
        /// </summary>
        private void EngineHolds(params string[] dir_secret)
        {
            var folders = new JArray();
            for (int i = 0; i < dir_secret.Length; i += 2)
            {
                folders.Add(new JObject(new JProperty("dir", dir_secret[i]), new JProperty("secret", dir_secret[i + 1])));
            }
            File.WriteAllText(Storage("folders.json"), folders.ToString());
        }

        /// <summary>
        /// Sorting makes the asserts independent of the order in which the engine writes its
        /// folders.
        /// </summary>
        private string[] EngineFolders()
        {
            return JArray.Parse(File.ReadAllText(Storage("folders.json")))
                .Select(f => (string)f["dir"] + "=" + (string)f["secret"]).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// Arguments come in id, name, secret triples: Recipe("b1", "Docs", "S1") sets
        /// buckets["b1"] to name Docs, sync_secret S1 and target_folder base_folder + "Docs"; with
        /// no arguments no bucket is added.
        /// </summary>
        private SyncRecipeV1 Recipe(params string[] id_name_secret)
        {
            var recipe = new SyncRecipeV1();
            for (int i = 0; i < id_name_secret.Length; i += 3)
            {
                recipe.buckets[id_name_secret[i]] = new Dictionary<string, string> {
                    { "name", id_name_secret[i + 1] }, { "sync_secret", id_name_secret[i + 2] },
                    { "target_folder", base_folder + id_name_secret[i + 1] } };
            }
            return recipe;
        }

        [Fact]
        public void ConstructionStopsAStaleEngineStartsItsOwnAndRegistersTheOwner()
        {
            // The stored port 18931 is what the new config must listen on, unlike the stale
            // engine's 18932.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PortRegKey))
            {
                key.SetValue("listen_port", "18931");
            }
            // A stale engine, left running by an earlier session with its own config.
            string stale_config = Path.Combine(Helpers.TempFolder(), "config");
            File.WriteAllText(stale_config, "{ \"storage_path\": \"" + Helpers.TempFolder() +
                "\", \"webui\": { \"listen\": \"127.0.0.1:18932\", \"login\": \"OLD\", \"password\": \"OLD\" } }");
            var stale = System.Diagnostics.Process.Start(Path.Combine(Helpers.OutDir, "BTSync_x64.exe"), "/config \"" + stale_config + "\"");

            // Construction is expected to end the stale process, leave exactly one engine running,
            // write a fresh config and record the current user in the owner file.
            engine = new BTSyncIF(data_folder);

            string config = File.ReadAllText(Path.Combine(data_folder, "btsync", "config"));
            // Matches the config's own formatting, with spaces around the colon, and a login of
            // exactly 15 upper-case letters rather than OLD.
            Assert.Matches("\"login\" : \"[A-Z]{15}\"", config);
            Assert.Contains("\"listen\" : \"127.0.0.1:18931\"", config);
            Assert.True(stale.HasExited);
            Assert.Single(Helpers.EnginePids());
            Assert.Equal(Environment.UserName, File.ReadAllText(Storage("owner")));
        }

        [Fact]
        public void CreateOrEditJobsV1ReconcilesTheEngineWithTheRecipe()
        {
            engine = new BTSyncIF(data_folder);
            // Worked case: the recipe wants Docs with S1, Pics with S2NEW and Keep with S3, while
            // the engine holds a folder outside base_folder, an Old folder no bucket names, Pics
            // with S2OLD and Keep already matching.
            SyncRecipeV1 recipe = Recipe("b1", "Docs", "S1", "b2", "Pics", "S2NEW", "b3", "Keep", "S3");
            EngineHolds("/elsewhere/X", "SX", base_folder + "Old", "SO", base_folder + "Pics", "S2OLD", base_folder + "Keep", "S3");
            // Docs and Pics have no .sync yet; Keep's holds a list the user changed.
            Directory.CreateDirectory(Path.Combine(base_folder, "Keep", ".sync"));
            File.WriteAllText(Path.Combine(base_folder, "Keep", ".sync", "IgnoreList"), "user-entry\n");

            engine.CreateOrEditJobsV1(null, new ArrayList(), recipe, base_folder);

            // Only the three recipe folders remain: the outside folder and Old are dropped, Pics
            // carries the new secret and Keep is unchanged.
            Assert.Equal(new[] { base_folder + "Docs=S1", base_folder + "Keep=S3", base_folder + "Pics=S2NEW" }, EngineFolders());
            // Docs had no .sync folder, so the call has to create StreamsList and IgnoreList
            // there.
            Assert.Contains("user.com.dorsator.*", File.ReadAllLines(Path.Combine(base_folder, "Docs", ".sync", "StreamsList")));
            Assert.Contains(".OH_STATE", File.ReadAllLines(Path.Combine(base_folder, "Docs", ".sync", "IgnoreList")));
            // Keep's existing IgnoreList must also gain .OH_STATE.
            Assert.Contains(".OH_STATE", File.ReadAllLines(Path.Combine(base_folder, "Keep", ".sync", "IgnoreList")));
        }

        [Fact]
        public void GetJobListMapsEngineFoldersToBuckets()
        {
            engine = new BTSyncIF(data_folder);
            // Docs is held under base_folder with its bucket's secret, /elsewhere/Y matches no
            // bucket, and b2's Pics is not held at all, so only b1 maps to its name.
            EngineHolds(base_folder + "Docs", "S1", "/elsewhere/Y", "SY");

            var jobs = engine.GetJobList(Recipe("b1", "Docs", "S1", "b2", "Pics", "S2"), base_folder);

            Assert.Equal(new Dictionary<string, string> { { "b1", "Docs" } }, jobs);
        }

        [Fact]
        public void SyncLogsTheFoldersWhosePeersMoveData()
        {
            engine = new BTSyncIF(data_folder);
            EngineHolds(base_folder + "Docs", "S1", base_folder + "Pics", "S2");
            // Peers are keyed by folder secret: laptop on S1 has downloaded 12, phone has moved
            // nothing, and tablet has no counters at all.
            File.WriteAllText(Storage("peers.json"), @"{ ""S1"": [ { ""name"": ""laptop"", ""upload"": 0, ""download"": 12 },
                { ""name"": ""phone"", ""upload"": 0, ""download"": 0 } ], ""S2"": [ { ""name"": ""tablet"" } ] }");

            // The recipe is empty, so the folder name in the log comes from the engine's list, not
            // from a bucket.
            engine.Sync(null, Recipe(), new FSWatchlist());

            Assert.True(Helpers.LogHas("Docs syncing with laptop"));
            // A peer with zero upload and download, or with neither field, is not logged.
            Assert.False(Helpers.LogHas("syncing with phone"));
            Assert.False(Helpers.LogHas("syncing with tablet"));
        }

        [Fact]
        public void DeleteJobsAndVerifyLicensingOnlyLog()
        {
            engine = new BTSyncIF(data_folder);
            EngineHolds(base_folder + "Docs", "S1");

            // Naming Docs is expected to change nothing: the call only logs, and folders.json
            // keeps Docs.
            engine.DeleteJobs(null, new ArrayList { "Docs" }, Recipe("b1", "Docs", "S1"));
            engine.VerifyLicensing(null);

            Assert.True(Helpers.LogHas("DeleteJobs: <nothing to do>"));
            Assert.True(Helpers.LogHas("VerifyLicensing:"));
            Assert.Equal(new[] { base_folder + "Docs=S1" }, EngineFolders());
        }

        [Fact]
        public void PauseShutsTheEngineDownAndResumeStartsIt()
        {
            engine = new BTSyncIF(data_folder);

            engine.Paused = true;
            Assert.True(Helpers.WaitFor(() => Helpers.EnginePids().Length == 0));

            engine.Paused = false;
            // Checked at once, with no wait, so the engine must be running by the time the setter
            // returns.
            Assert.Single(Helpers.EnginePids());
        }

        [Fact]
        public void SettingsFromPreferencesRewriteTheEngineSetupAndRestartIt()
        {
            engine = new BTSyncIF(data_folder);
            int[] before = Helpers.EnginePids();

            // Each preference change is followed by UpdateSettingsFromUserPreferences, which must
            // rewrite the engine's setup and restart it.
            UserPreferences.SetUserPrefDWORD("SyncUI", 1);
            engine.UpdateSettingsFromUserPreferences(false);
            Assert.Contains("\"use_gui\" : true", File.ReadAllText(Path.Combine(data_folder, "btsync", "config")));
            int[] after_ui = Helpers.EnginePids();
            // Assert.NotEqual compares the arrays element by element, so a new process id counts
            // as a restart.
            Assert.NotEqual(before, after_ui);

            UserPreferences.SetUserPrefDWORD("SyncLogging", 1);
            engine.UpdateSettingsFromUserPreferences(false);
            // Turning SyncLogging on makes debug.txt appear in the storage folder, and a later
            // GetJobList call must leave its get_folders request in the file LogLocation names.
            Assert.True(File.Exists(Storage("debug.txt")));
            Assert.NotEqual(after_ui, Helpers.EnginePids());
            engine.GetJobList(Recipe(), base_folder);
            Assert.Contains("get_folders", File.ReadAllText(engine.LogLocation()));

            UserPreferences.SetUserPrefDWORD("SyncLogging", 0);
            engine.UpdateSettingsFromUserPreferences(false);
            Assert.False(File.Exists(Storage("debug.txt")));
        }

        [Fact]
        public void StatusUpdaterReceivesTheWorkersText()
        {
            engine = new BTSyncIF(data_folder);
            EngineHolds(base_folder + "Docs", "S1");
            var texts = new List<string>();

            // The updater is called from the worker, off the test thread, so the list is locked on
            // both sides.
            engine.SetStatusUpdater((text) => { lock (texts) texts.Add(text); });

            // The joined texts become the failure message, showing what the worker did send.
            Assert.True(Helpers.WaitFor(() => { lock (texts) return texts.Contains("Syncing 1 folder(s)"); }), String.Join("|", texts));
        }

        [Fact]
        public void ShutdownEndsTheEngine()
        {
            engine = new BTSyncIF(data_folder);

            engine.Shutdown();

            Assert.True(Helpers.WaitFor(() => Helpers.EnginePids().Length == 0));
        }
    }
}
