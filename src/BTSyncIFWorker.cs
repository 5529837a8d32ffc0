namespace com.dorsator.sync {
	using System;
	using System.Collections.Generic;
	using System.Threading;

	using Newtonsoft.Json.Linq;

	/** BTSyncCallDelegate - a call to the engine's v1 API, shaped like BTSyncIF.BitTorrentSyncCall
	 */
	public delegate object BTSyncCallDelegate(string verb, Dictionary<string, string> parameters);

	/** BTSyncIFWorker - asks the engine what it is doing every few seconds and hands a short status
	 * text to the status delegate.
	 * 
	 * StopUpdates never waits for a running round: BitTorrentSyncCall's retry path stops the updates
	 * from inside a call, which may be running on this worker's own thread.
	 */
	public class BTSyncIFWorker {
		private const int UPDATE_INTERVAL_MS = 5000;

		private BTSyncCallDelegate call;
		private UpdateSyncStatusDelegate status_delegate;
		private Timer update_timer;
		// token for locking the start and stop of updates
		private object lockTimer = new object();

		private readonly log4net.ILog log =
			log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public BTSyncIFWorker(BTSyncCallDelegate call) {
			this.call = call;
		}

		public void SetStatusUpdater(UpdateSyncStatusDelegate status_delegate) {
			this.status_delegate = status_delegate;
		}

		public void StartUpdates() {
			lock (lockTimer) {
				// A second start keeps the loop that is already running.
				if (update_timer == null) {
					update_timer = new Timer(UpdateStatus, null, 0, Timeout.Infinite);
				}
			}
		}

		public void StopUpdates() {
			lock (lockTimer) {
				if (update_timer != null) {
					update_timer.Dispose();
					update_timer = null;
				}
			}
		}

		private void UpdateStatus(object state) {
			string status_text;
			try {
				var folders = call("get_folders", null) as JArray;
				status_text = String.Format("Syncing {0} folder(s)", folders == null ? 0 : folders.Count);
			} catch (Exception e) {
				status_text = e.Message;
			}
			log.Debug("Sync status: " + status_text);
			var status_update = this.status_delegate;
			if (status_update != null) {
				status_update(status_text);
			}
			lock (lockTimer) {
				// The next round is scheduled only after this one ends, so rounds never overlap.
				if (update_timer != null) {
					update_timer.Change(UPDATE_INTERVAL_MS, Timeout.Infinite);
				}
			}
		}
	}
}
