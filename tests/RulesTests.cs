/*
 * Covers GetUNCPath, which turns a drive letter with a HKEY_CURRENT_USER Network entry into its
 * remote path, and BTSyncIFWorker running one update loop even when started twice.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace com.dorsator.sync.tests
{
    /// <summary>Rules the jobs rest on that the job tests, run on this system, do not reach.</summary>
    public class RulesTests
    {
        [Fact]
        public void MappedDriveGivesItsUncPath()
        {
            // A RemotePath under Network\Z makes Z: a mapped drive; Y: has no entry, so its path
            // comes back unchanged.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Network\Z"))
            {
                key.SetValue("RemotePath", @"\\server\share");
            }
            try
            {
                Assert.Equal(@"\\server\share\Desk", DorsatorUtil.GetUNCPath(@"Z:\Desk"));
                Assert.Equal(@"Y:\Desk", DorsatorUtil.GetUNCPath(@"Y:\Desk"));
            }
            finally
            {
                // The whole Network key is removed even if an assert fails.
                Registry.CurrentUser.DeleteSubKeyTree("Network", false);
            }
        }

        [Fact]
        public void WorkerRunsOneLoopThatItsOwnRoundCanStop()
        {
            BTSyncIFWorker worker = null;
            int calls = 0;
            var both_started = new ManualResetEventSlim();
            var texts = new List<string>();
            // As BitTorrentSyncCall's retry path does, the round stops the updates from inside the call.
            worker = new BTSyncIFWorker((verb, parameters) => {
                Interlocked.Increment(ref calls);
                both_started.Wait(5000);
                worker.StopUpdates();
                return new JArray();
            });
            worker.SetStatusUpdater((text) => { lock (texts) texts.Add(text); });

            worker.StartUpdates();
            // The second start comes while the first loop is running and must not begin another,
            // so a second later calls is still 1.
            worker.StartUpdates();
            both_started.Set();

            Assert.True(Helpers.WaitFor(() => { lock (texts) return texts.Count == 1; }, 5));
            Thread.Sleep(1000);
            Assert.Equal(1, calls);
            // The round returned an empty array, so the single status text counts no folders.
            Assert.Equal("Syncing 0 folder(s)", texts[0]);
        }
    }
}
