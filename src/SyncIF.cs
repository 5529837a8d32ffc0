namespace com.dorsator.sync {
	using System.Collections;
	using System.Collections.Generic;

	using com.dorsator.apiclient;

	/** UpdateSyncStatusDelegate - receives a short text describing what the sync engine is doing
	 */
	public delegate void UpdateSyncStatusDelegate(string status_text);

	/** SyncIF is the interface between the application and a synchronization engine.
	 * 
	 * Each engine (for example BTSyncIF) keeps its own state in the data folder handed to it.
	 */
	public abstract class SyncIF {
		// the folder where the engine keeps its configuration and internal data
		protected readonly string data_folder;

		public SyncIF(string DataFolder) {
			this.data_folder = DataFolder;
		}

		public abstract void SetStatusUpdater(UpdateSyncStatusDelegate status_delegate);
		public abstract string LogLocation();
		public abstract void Shutdown();
		public abstract void UpdateSettingsFromUserPreferences(bool suppress_restart);
		public abstract void Sync(OhApi api_object, SyncRecipeV1 sync_recipe, FSWatchlist fsw);
		public abstract void DeleteJobs(OhApi api_object, ArrayList list_of_job_names, SyncRecipeV1 sync_recipe);
		public abstract void CreateOrEditJobsV1(OhApi api_object, ArrayList jta, SyncRecipeV1 sync_recipe, string local_folder_name);
		public abstract void VerifyLicensing(OhApi api_object);
		public abstract Dictionary<string, string> GetJobList(SyncRecipeV1 sync_recipe, string local_folder);

		// the folder inside each synced folder that holds the engine's bookkeeping
		public abstract string BookKeepingDirectory { get; }
		public abstract bool Debug { get; set; }
		public abstract bool SyncNowCapable { get; }
		public abstract bool AlwaysSyncing { get; }
		public abstract string SyncStatusText { get; }
		public abstract bool Paused { get; set; }
	}
}
