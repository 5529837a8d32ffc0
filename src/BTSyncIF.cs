namespace com.dorsator.sync {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.IO;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Web;

	using com.dorsator.apiclient;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Microsoft.Win32;
	using System.Text.RegularExpressions;


	/** BTSyncIF implements the SyncIF interface using the BitTorrent Sync method community as the 
	 * synchronization engine.
	 * 
	 */
	public class BTSyncIF : SyncIF {
		private delegate string ConfigInfoStringFn();

		private static RandomNumberGenerator rand;
		private const string BITTORRENT_SYNC_PROCESS_NAME = "BTSync";
		private const string BITTORRENT_SYNC_PROCESS_NAME_64BIT = "BTSync_x64";
		private const string BITTORRENT_SYNC_EXE_NAME = "BTSync.exe";
		private const string BITTORRENT_SYNC_EXE_64BIT_NAME = "BTSync_x64.exe";

		private const string BTSyncSettingRegKey = @"SOFTWARE\Dorsator\DorsatorSync\BTSync";
		private Process bittorrent_sync_process_object = null;
		private bool bittorrent_sync_use_installed = false;
		private Process btsync_process;

		private bool btsync_logging = false;

		// The string describing what the synchronization engine is (or was just before it went bad)
		private string sync_status_text = String.Empty;
		// The Sync service can be paused to conserve some resources (like bandwidth).
		private bool _m_paused = false;

		// The process name in windows of the BTSync process
		private string bittorrent_sync_process_name = BITTORRENT_SYNC_PROCESS_NAME;

		private BTSyncIFWorker btsync_update_worker;

		// the IP address to contact the local instance of the BTSync process
		private string local_ip_address = "127.0.0.1";
		// The port to contact the local instance of the BTSync
		private string local_ip_port = "8888";
		// the protocol to use to contact BTSync (defaults to HTTP) - is incorporated in the 'listen' parameter in the config file
		private string protocol = "http";
		// The location of the BTSync config file 
		private string bittorrent_sync_config_file_path = String.Empty;
		// the data directory for BTSync sync and config
		private string bittorrent_sync_data_dir = String.Empty;
		// the password for BTSync 
		private string bittorrent_sync_password = "caesar";
		// the login for BTSync (might be the email for the user)
		private string bittorrent_sync_login = "hail";
		// the BTSync API key for this install
		private string bittorrent_sync_api_key = @"YOUR_BTSYNC_API_KEY";
		// true if we allocate a GUI for the BTSync app
		private bool btsync_gui = true;

		// token for locking the critical BitTorrentSyncCall section
		private object lockBTSyncCall = new object();

		private readonly log4net.ILog log =
			log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


		public BTSyncIF(string DataFolder) : base(DataFolder) {
			// rand is static, so each new instance replaces the generator shared by every
			// instance. It must be set before rotor_init, which draws from it.
			rand = RandomNumberGenerator.Create();
			// set to the hard coded default
			this.local_ip_port = alternate_btsync_listen_port();

			// This must run before the config file is written and before apiv2 is built. The
			// engine's web UI login and this client then share the same fresh 15-letter
			// credentials, and each construction makes new ones.
			rotor_init();

			this.btsync_update_worker = new BTSyncIFWorker(this.BitTorrentSyncCall);

			this.bittorrent_sync_process_name = GetProcessNameForBittorrentSync();

			string btsyncdir = Path.Combine(DataFolder, "btsync");
			this.bittorrent_sync_config_file_path = Path.Combine(btsyncdir,
				"config");
			this.bittorrent_sync_data_dir = Path.Combine(DataFolder, "btsync_data_dir");

			if (!Directory.Exists(this.bittorrent_sync_data_dir))
				Directory.CreateDirectory(this.bittorrent_sync_data_dir);
			if (!Directory.Exists(btsyncdir))
				Directory.CreateDirectory(btsyncdir);

			// The write is forced because the credentials change on every construction, and a file
			// left from an earlier run would hold ones this client no longer knows.
			WriteBitTorrentSyncConfigFile(this.bittorrent_sync_config_file_path,
				true, this.ConfigFileData);
			log.Debug("btsync configuration file : " + this.bittorrent_sync_config_file_path);

			IsBitTorrentSyncInstalled();

			// Passing true only suppresses the restart for a GUI change. A change in the logging
			// preference still restarts the engine through DebugOn or DebugOff.
			UpdateSettingsFromUserPreferences(true);
			// An engine left from an earlier session runs with the old credentials, so it is
			// killed and started again with the new config.
			if (IsBitTorrentSyncRunning()) {
				StopBitTorrentSync();
			}

			IsBitTorrentSyncRunning();

			if (!IsBitTorrentSyncRunning()) {
				log.Info("Initializing BTSync");

				// Start fails only when the exe is missing or the started process has already
				// exited. The second check lets construction go on if another process with the
				// engine's name is still running.
				if (!StartBitTorrentSync() && !IsBitTorrentSyncRunning()) {
					string extra = string.Empty;
					// A process object exists here only when the process has exited, so ExitCode
					// can be read.
					if (this.bittorrent_sync_process_object != null) {
						extra = String.Format("Exit code {0}",
							this.bittorrent_sync_process_object.ExitCode);
					}
					log.Debug(String.Format("Cannot start BTSync Client {0}",
						extra));
					throw new Exception(String.Format("Unable to start sync client process : {0}",
						extra));
				}

			}
			// Registration failure is only logged and construction completes. An exception thrown
			// while creating apiv2 is caught the same way.
			try {
				// create an API object for make sync client API calls
				apiv2 = new BTSyncIFApi(this.local_ip_address, this.local_ip_port, this.bittorrent_sync_login, this.bittorrent_sync_password);
				// register me
				this.BTSyncRegisterUser(Environment.UserName);
			} catch (Exception) {
				log.Warn("Unable to register user (probably ok)");
			}
			
		}

		public override void SetStatusUpdater(UpdateSyncStatusDelegate status_delegate) {
			this._m_update_status = status_delegate;
			// Both this class and the worker keep the delegate.
			btsync_update_worker.SetStatusUpdater(status_delegate);
		}

		//
		// Methods associated with the SyncIF interface
		//
		public override string LogLocation() {
			return String.Format(@"{0}\sync.log", this.bittorrent_sync_data_dir);
		}

		public override void Shutdown() {
			// If the engine does not confirm the shutdown, every process with its name is killed.
			if (!GracefullyShutdownBitTorrentSync()) {
				StopBitTorrentSync();
			}
		}

		public override void UpdateSettingsFromUserPreferences(bool suppress_restart) {
			// Preferences are DWORDs. Any value above 0 counts as on, and a missing value reads as
			// 0.
			var is_gui_on = (UserPreferences.GetUserPrefDWORD("SyncUI", 0) > 0);
			var is_debug_on = (UserPreferences.GetUserPrefDWORD("SyncLogging", 0) > 0);
			bool restart_required = false;
			if (is_gui_on != this.btsync_gui) {
				this.btsync_gui = is_gui_on;
				WriteBitTorrentSyncConfigFile(this.bittorrent_sync_config_file_path,
					true, this.ConfigFileData);
				restart_required = true;
			}
			if (is_debug_on != this.btsync_logging) {
				this.btsync_logging = is_debug_on;
				// DebugOff restarts the engine in every case and DebugOn only when debug.txt is
				// absent, so the restart for a GUI change is still needed only in the other case.
				restart_required = restart_required && is_debug_on && isDebugOn();
				if (is_debug_on) {
					DebugOn();
				} else {
					DebugOff();
				}
			}
			if (restart_required && !suppress_restart) {
				RestartBitTorrentSync();
			}
		}

		/** Sync() - log which synced folders are currently exchanging data with peers
		 * 
		 * Get the list of folders known to the sync client, then check the peers of each folder
		 * for upload or download activity.
		 * 
		 * @param api_object is the reference to the OhAPI object associated with a log in. 
		 * @param sync_recipe is the set of job name to sync secret mappings (typically obtained from api_object)
		 * 
		 */
		public override void Sync(OhApi api_object, SyncRecipeV1 sync_recipe, FSWatchlist fsw) {

			JArray folder_list = this.BTSyncGetFolders();

			foreach (JToken folder in folder_list) {

				string share_id = (string)folder["secret"];

				JArray peers = this.BTSyncGetFolderPeers(share_id);

				// A null peer list is treated as empty.
				foreach (JToken peer in peers ?? new JArray()) {
					// A peer counts as active when its upload or download field is present and
					// nonzero. Missing fields count as idle.
					if (peer["upload"] != null && ((int)peer["upload"] != 0)
					    || (peer["download"] != null && ((int)peer["download"] != 0))) {
						log.Debug(String.Format("{0} syncing with {1}",
							folder["dir"], peer["name"]));
					}
				}

			}
		}

		/** DeleteJobs() - called when the user chooses to remove folders from sync
		 * 
		 * Nothing needs to be done for the BTSync client; each job is only logged.
		 * 
		 * @param api_object is the API object associated with the current login
		 * @param list_of_job_names the list of folders that are to be affected
		 * @param sync_recipe is the set of jobs, folder names and folder secrets
		 * 
		 */
		public override void DeleteJobs(OhApi api_object, ArrayList list_of_job_names, SyncRecipeV1 sync_recipe) {
			foreach (string job_name in list_of_job_names) {
				log.Debug("DeleteJobs: <nothing to do> ");
			}
		}


		// form the API path to the local HTTP sync client if not using the default of 127.0.0.1:8888
		private string alternate_btsync_listen_port() {
			RegistryKey key = Registry.CurrentUser.OpenSubKey(BTSyncSettingRegKey, false);
			if (key != null) {
				var port_setting = (string)key.GetValue("listen_port", this.local_ip_port);
				key.Close();
				int port_as_int;
				// Only a value that parses as an Int32 is taken, otherwise the current port is
				// kept. For example, "9000" is used, and "abc" gives back 8888.
				if (Int32.TryParse(port_setting, out port_as_int)) {
					return port_setting;
				}
			}
			return this.local_ip_port;
		}

		private string btsync_debug_text_file_name() {
			return String.Format(@"{0}\debug.txt", this.bittorrent_sync_data_dir);
		}

		private string normalized_path(string path) {
			Regex uncMatch = new Regex(@"^\\\\\?\\(?i)(unc)(?-i)\\");
			Regex localMatch = new Regex(@"^\\\\\?\\(?i)[A-Z]\:(?-i)");
			Regex longPathPrefixMatch = new Regex(@"^\\\\\?\\");
			if (uncMatch.Match(path).Success) {
				return @"\\" + uncMatch.Replace(path, "").ToLower();
			} else if (localMatch.Match(path).Success) {
				return longPathPrefixMatch.Replace(path, "").ToLower();
			} else {
				return path.ToLower();
			}
		}

		private bool foldermatch(string f1, string f2) {
			f1 = normalized_path(f1);
			f2 = normalized_path(f2);

			return f1 == f2;
		}

		private bool is_folder_starts_with(string folder_name, string starts_with) {
			folder_name = normalized_path(folder_name);
			starts_with = normalized_path(starts_with);
			return folder_name.StartsWith(starts_with, StringComparison.OrdinalIgnoreCase);
		}

		//
		// Functions used in the implementation of the sync interface
		//

		public override void CreateOrEditJobsV1(OhApi api_object, ArrayList jta, SyncRecipeV1 sync_recipe, string local_folder_name) {
			// This is done in two passes. The first removes engine folders outside the root or
			// absent from the recipe. The second adds recipe folders or re-keys them when the
			// secret differs. Both passes use the list fetched here, which is not refreshed after
			// removals. Folders removed in the first pass match no recipe target, so the second
			// pass does not meet them.
			log.Debug("CreateOrEditJobsV1:");
			JArray folder_list = this.BTSyncGetFolders();
			// deal with existing folders first - they are maintained and some may need to be 'unmanaged
			foreach (JContainer folder in folder_list) {
				var local_folder = (string)folder.SelectToken("dir");
				var local_root = DorsatorUtil.GetUNCPath(local_folder_name);
				// Ignore folders that are not under local_folder_name (Desktop)
				if (is_folder_starts_with(local_folder, local_root)) {
					var normalized_folder_dir = normalized_path(local_folder);
					// Make sure the folder should still be there.
					var bucket_entry = sync_recipe.buckets.FirstOrDefault((be) => {
						return normalized_path(be.Value["target_folder"]) == normalized_folder_dir;
					});
					// be==default(KeyValuePair<string,string>) is null/null for types. Can't compare to default, so the null test instead
					log.Debug(String.Format("Bucket entry k:{0} v:{1}", bucket_entry.Key, bucket_entry.Value));
					if (bucket_entry.Key == null || bucket_entry.Value == null) // No mention of this folder in the recipe, remove the folder.
					{
						// There isn't a job or recipe entry, remove the folder
						var share_id = (string)folder.SelectToken("secret");
						log.Debug(String.Format("Removing folder {0} from sync list", local_folder));
						BTSyncRemoveFolder(share_id);
					}
				} else {
					log.Warn(String.Format("Folder {0} is not in our path ({1}), removing", local_folder, local_root));
					var share_id = (string)folder.SelectToken("secret");
					log.Debug(String.Format("Folder {0} is not in our path, removing from sync list", local_folder));
					BTSyncRemoveFolder(share_id);

				}

			}
			// Now go through the recipe and make sure all the folders are there and have the correct sync secret.
			foreach (var sync_recipe_entry in sync_recipe.buckets.Values) {
				// find the sync folder
				JToken found = folder_list.FirstOrDefault((JToken el) => {
					return foldermatch((string)el.SelectToken("dir"), sync_recipe_entry["target_folder"]);
				});
				if (found != null) {
					// Already there
					log.Debug(String.Format("Already syncing {0}", sync_recipe_entry["target_folder"]));
					var share_id = (string)found.SelectToken("secret");
					// The secret is compared exactly. The folder's key is changed by removing it
					// and adding it again, and that add rewrites the stream and ignore lists
					// first.
					if (share_id == sync_recipe_entry["sync_secret"]) {
						EnsureCorrectStreamsFile(sync_recipe_entry["target_folder"]);
						EnsureCorrectIgnoreListFile(sync_recipe_entry["target_folder"]);
					} else { // The sync_secret is new, delete and re-add
						log.Debug(String.Format("ReKey {0}", sync_recipe_entry["target_folder"]));
						BTSyncRemoveFolder(share_id);
						BTSyncAddFolder(sync_recipe_entry["target_folder"], sync_recipe_entry["sync_secret"]);
					}
				} else {
					// Add
					BTSyncAddFolder(sync_recipe_entry["target_folder"], sync_recipe_entry["sync_secret"]);
				}
			}
		}

		public override void VerifyLicensing(OhApi api_object) {
			log.Debug("VerifyLicensing:");
		}

		public override Dictionary<string, string> GetJobList(SyncRecipeV1 sync_recipe, string local_folder) {
			var result = new Dictionary<string, string>();
			var folder_list = this.BTSyncGetFolders();
			foreach (var folder in folder_list.Children()) {
				var folder_path = (string)folder["dir"];
				folder_path = normalized_path(folder_path);
				local_folder = normalized_path(local_folder);
				// The match is local_folder joined directly with the bucket's "name", so
				// local_folder needs its trailing separator. For example, c:\desk\ plus Docs
				// matches c:\desk\docs. Add throws if two engine folders map to the same bucket
				// key.
				var bucket_entry = sync_recipe.buckets.FirstOrDefault((be) => ((local_folder + be.Value["name"]).ToLower() == folder_path.ToLower()));
				if (bucket_entry.Key != null && bucket_entry.Value != null) {
					result.Add(bucket_entry.Key, bucket_entry.Value["name"]);
				}
			}
			return result;
		}

		/* BTSync specifics - internal functions to manage the sync process
		 * 
		 */
		private bool StartBitTorrentSync() {
			string bittorrent_sync_exe_path = GetPathForBitTorrentSyncExe();

			if (bittorrent_sync_exe_path != null) {
				if (!File.Exists(bittorrent_sync_exe_path)) {
					log.Error(String.Format("Unable to find needed component {0}",
						bittorrent_sync_exe_path));
					return (false);
				}

				bittorrent_sync_process_object = Process.Start(bittorrent_sync_exe_path,
					String.Format(@"/config ""{0}""", this.bittorrent_sync_config_file_path));
			}
			btsync_process = bittorrent_sync_process_object;

			// The 3-second wait comes before the HasExited check, so an engine that dies right
			// after launch is reported as a failure.
			if (btsync_process != null) {
				// give the startup a little breathing room .... 
				System.Threading.Thread.Sleep(3000);
			}

			// The method reports success when no process was started or the started one is still
			// alive. Updates start only on success.
			bool result = (bittorrent_sync_process_object == null) || (!bittorrent_sync_process_object.HasExited);
			if (result) {
				btsync_update_worker.StartUpdates();
			}
			return (result);
		}

		/** GracefullyShutdownBitTorrentSync() - try to shutdown the process
		* 
		* rather than terminate
		* 
		*/
		private bool GracefullyShutdownBitTorrentSync() {
			// Updates stop first. Worker calls go through BitTorrentSyncCall, whose retry path
			// could start the engine again during shutdown.
			btsync_update_worker.StopUpdates();
			if (IsBitTorrentSyncRunning()) {
				try {
					JObject result = BTSyncGracefulShutdown();
					// The method succeeds only when the response has an error field equal to 0. A
					// missing field or an exception returns false.
					if (result["error"] != null && (int)result["error"] == 0)
						return true;
				} catch (Exception e) {
					log.Debug(e.Message);
				}
			}
			return false;
		}

		// stop the running (we hope bittorrent sync) process 
		private bool StopBitTorrentSync() {
			btsync_update_worker.StopUpdates();
			try {
				// This kills every process with the engine's name, not only one started here. The
				// first process that will not exit throws, which skips the rest, and the method
				// still returns true.
				var processes = Process.GetProcessesByName(bittorrent_sync_process_name);
				foreach (Process p in processes) {
					log.Debug(String.Format("Removing process {0} : {1}",
						p.Id, p.MainWindowTitle));
					p.Kill();
					p.WaitForExit(3000);
					if (!p.HasExited) {
						throw new InvalidOperationException(String.Format("Cannot terminate existing BTSync Process"));
					}
				}
			} catch (Exception e) {
				log.Debug(e.Message);
			}

			return (true);
		}

		/** IsBitTorrentSyncRunning - is the BitTorrent Sync process running 
		* 
		*/
		private bool IsBitTorrentSyncRunning() {
			var processes = Process.GetProcessesByName(bittorrent_sync_process_name);

			foreach (Process p in processes) {
				if (!p.HasExited) {
					return (true);
				}
			}

			return (false);
		}

		/** IsBitTorrentSyncInstalled() - Is the BT Sync program installed (if not a warning message should be triggered)
		* 
		*/
		private bool IsBitTorrentSyncInstalled() {
			return (GetPathForBitTorrentSyncExe() != null);
		}

		private string dict_to_post_string(Dictionary<string, string> parameters) {
			return JsonConvert.SerializeObject(parameters, Formatting.None);
		}

		private string dict_to_query_string(Dictionary<string, string> parameters) {
			if (parameters == null) {
				return string.Empty;
			}
			var result = new StringBuilder();
			foreach (var kvp in parameters) {
				// Each pair starts with "&" because the URL already carries "?method=". For
				// example, {secret: "a b"} gives "&secret=a+b".
				result.Append("&");
				result.Append(String.Format("{0}={1}", HttpUtility.UrlEncode(kvp.Key), HttpUtility.UrlEncode(kvp.Value)));
			}
			return result.ToString();
		}

		/** RestartBitTorrentSync() - stop and start the sync client.
		 * 
		 * This is used in the event that the access configuration for BTSync is changed, at which point the
		 * BTSync process is stopped and restarted to pick up those changes.
		 * 
		 */
		private void RestartBitTorrentSync() {
			log.Info("Restarting btsync");
			this.StopBitTorrentSync();
			this.StartBitTorrentSync();
		}


		/** BitTorrentSyncCall() - generic function to make a http get request to the remote API 
		 * 
		 * @param verb is the named action for the command (a string)
		 * @param parameters is a Dictionary<string,string> of THE PARAMETERS
		 * 
		 * @return an object 
		 */
		private object BitTorrentSyncCall(string verb, Dictionary<string, string> parameters) {
			// The lock serializes calls and the restarts they trigger, so concurrent callers
			// cannot restart the engine under each other.
			lock (lockBTSyncCall) {
				// If there is an exception, stop and restart BTSync, and try one more time
				int retryCount = 4;
				int timeout_retryCount = 10;
				while (retryCount > 0) {
					try {
						// These must match the login and password written into the config's webui
						// section.
						string encoded = System.Convert.ToBase64String(
						                 System.Text.Encoding.UTF8.GetBytes(String.Format("{0}:{1}",
							bittorrent_sync_login, bittorrent_sync_password)));

						string query_string = dict_to_query_string(parameters);

						HttpWebRequest request = (HttpWebRequest)
							WebRequest.Create(String.Format(@"{0}://{1}:{2}/api?method={3}{4}", protocol, local_ip_address, local_ip_port, verb, query_string)
							);
						request.Headers.Add("Authorization", String.Format(@"Basic {0}", encoded));
						request.Accept = "application/json";
						request.Method = "GET";

						request.UserAgent = OHUserAgent.Name();

						// Non-success HTTP statuses arrive as WebException with ProtocolError, so
						// they count toward retryCount and cause a restart.
						HttpWebResponse response = (HttpWebResponse)request.GetResponse();
						StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
						string responseString = sr.ReadToEnd();
						log.Debug(String.Format("BitTorrentSyncCall {0}: {1} bytes", verb, responseString.Length));

						// deserialize 
						var serializer = new JsonSerializer();
						// The result is whatever JToken the response holds. Callers cast it to
						// JArray or JObject and throw if the shape differs.
						var result = serializer.Deserialize(
							             new JsonTextReader(new StringReader(responseString)));
						response.Close();
						sr.Close();
						return result;
					} catch (WebException we) {
						log.Error("ERROR: BitTorrentSyncCall(): unexpected web exception. " + we.Message);
						ExplainException.explain(we);
						if (we.Status == WebExceptionStatus.Timeout) {
							log.Error(String.Format("Timeout, {0} remaining", timeout_retryCount));
							timeout_retryCount--;
							if (timeout_retryCount <= 0)
								throw;
							System.Threading.Thread.Sleep(3000);
						} else {
							retryCount--;
							if (retryCount > 0) {
								if (IsBitTorrentSyncRunning()) {
									log.Debug("Stopping BTSync ");
									StopBitTorrentSync();
								}
								if (!IsBitTorrentSyncRunning()) {
									log.Debug("Starting BTSync ");
									StartBitTorrentSync();
									System.Threading.Thread.Sleep(1000);
								}
							} else {
								throw;
							}
						}
					} catch (Exception generic) {
						log.Error("ERROR: BitTorrentSyncCall(): unexpected exception. " + generic.Message);
						throw;
					}
				}
				return null;
			}
		}

		private bool BTSyncRemoveFolder(string folder_secret) {
			var parameters = new Dictionary<string, string>();
			parameters.Add("secret", folder_secret);

			var result = BitTorrentSyncCall("remove_folder", parameters);
			log.Debug(String.Format("BTSyncRemoveFolder {0}", result));
			return true;
		}


		private JObject BTSyncGracefulShutdown() {
			var parameters = new Dictionary<string, string>();
			// This goes through the v2 client rather than BitTorrentSyncCall, so a failure is
			// neither retried nor followed by a restart.
			return (JObject) apiv2.CallAPIV2("POST", "client/shutdown", parameters);
		}

		private void WriteIgnoreListFile(string path_and_file) {
			WriteBitTorrentSyncConfigFile(path_and_file, true, new ConfigInfoStringFn(this.IgnoreListFileData));
		}
		private void WriteStreamsListFile(string path_and_file) {
			WriteBitTorrentSyncConfigFile(path_and_file, true, new ConfigInfoStringFn(this.StreamsFileData));
		}

		private void EnsureCorrectStreamsFile(string path_of_streams_file) {
			string path_and_file = Path.Combine(path_of_streams_file, Path.Combine(".sync", "StreamsList"));
			if (File.Exists(path_and_file)) { // File already exists.
				// An existing file is kept only if both lines appear exactly. Otherwise the whole
				// file is overwritten, including any user entries.
				var DorsatorStreamsInfo = new List<string>(new string[] { "com.dorsator.*", "user.com.dorsator.*" });
				if (FileContainsDorsatorInfo(path_and_file, DorsatorStreamsInfo)) {
					log.Debug(string.Format("File {0} has xattr specifiers", path_and_file));
				} else {
					WriteStreamsListFile(path_and_file);
				}
			} else {
				WriteStreamsListFile(path_and_file);
			}
		}

		private void EnsureCorrectIgnoreListFile(string path_of_ignorelist_file) {
			string path_and_file = Path.Combine(path_of_ignorelist_file, Path.Combine(".sync", "IgnoreList"));
			if (File.Exists(path_and_file)) { // File already exists.
				// The generated ignore list must keep ".OH_STATE" as its own line, or this check
				// fails and the file is rewritten on every pass.
				var DorsatorIgnoreInfo = new List<string>(new string[] {".OH_STATE"});
				if (FileContainsDorsatorInfo(path_and_file, DorsatorIgnoreInfo)) {
					log.Debug(string.Format("File {0} is correct IgnoreList", path_and_file));
				} else {
					WriteIgnoreListFile(path_and_file);
				}
			} else {
				WriteIgnoreListFile(path_and_file);
			}
		}

		private bool BTSyncAddFolder(string path, string secret) {
			JToken result;
			var parameters = new Dictionary<string, string>();
			parameters.Add("dir", path);

			parameters.Add("secret", secret);
			parameters.Add("force", "1"); // 1 means force deleting local state if it was incompatible
			parameters.Add("selectivesync", "1");

			// The lists are written before add_folder, into the folder's .sync directory, which
			// a folder new to the engine does not have yet.
			Directory.CreateDirectory(Path.Combine(path, this.BookKeepingDirectory));
			EnsureCorrectStreamsFile(path);
			EnsureCorrectIgnoreListFile(path);

			result = (JContainer) BitTorrentSyncCall("add_folder", parameters);
			// The default of -1 makes a response without an error field count as failure.
			int error_code = -1;
			if (result.SelectToken("error") != null) {
				error_code = (int) result.SelectToken("error");
			}

			if (error_code != 0) {
				log.Error(String.Format("BTSyncAddFolder ERROR: {0}", result));
			} 

			return (error_code == 0);
		}

		private JArray BTSyncGetFolders() {
			var parameters = new Dictionary<string, string>();
			var result = (JArray) BitTorrentSyncCall("get_folders", parameters);

			var v2_folder_list = (JArray)((JObject)apiv2.CallAPIV2("GET", "folders", parameters)).GetValue("data")["folders"];
			return result;
		}

		private JArray BTSyncGetFolderPeers(string secret) {
			var parameters = new Dictionary<string, string>();
			parameters.Add("secret", secret);
			return (JArray) BitTorrentSyncCall("get_folder_peers", parameters);
		}

		private JObject BTSyncRegisterUser(string username) {
			var parameters = new Dictionary<string, string>();
			parameters.Add("username", username);
			return (JObject) apiv2.CallAPIV2("POST", "owner", parameters);
		}

		/** WriteBitTorrentSyncConfigFile() - generate a BT Sync config file 
		 * 
		 * @param filename the file to read / create
		 * @param force overwrite an existing file (used when changing anything in the parameters of the sync client that require the config file to be regenerated)
		 * @param cfg_fn function pointer to the function that will generate the config file contents. This is used differently depending
		 * on whether the BT Sync or Dorsator Sync is being generated.
		 * 
		 */
		private void WriteBitTorrentSyncConfigFile(string filename, bool force, ConfigInfoStringFn cfg_fn) {

			// With force false, an existing file is left untouched.
			if (force || !File.Exists(filename)) {
				log.Debug("Writing btsync configuration file " + filename);
				File.WriteAllText(filename, cfg_fn());
			}
		}

		/** fix_btsync_path - turn the backslashes of a Windows path into forward slashes
		 * so the path can be written into the BT Sync config file
		 * 
		 */
		private string fix_btsync_path(string input_path) {
			// Backslashes inside the config's JSON strings would act as escapes. For example,
			// C:\Data\btsync_data_dir becomes C:/Data/btsync_data_dir.
			return input_path.Replace(@"\", "/");
		}

		// Checks that every entry of DorsatorInfo appears as a line of the file (.sync/StreamsList or
		// .sync/IgnoreList). If the file is missing an entry, the caller rewrites it.
		private bool FileContainsDorsatorInfo(string path_to_file, List<string> DorsatorInfo) {
			try {
				using (var sr = new StreamReader(path_to_file)) {
					string line;
					while ((line = sr.ReadLine()) != null) {
						// Matching is by whole line, exact and case-sensitive, and it removes
						// entries from the caller's list. An unreadable file, or an empty
						// DorsatorInfo, returns false, which makes the caller rewrite the file.
						DorsatorInfo.Remove(line);
						if (DorsatorInfo.Count == 0) {
							return true;
						}
					}
				}
			} catch (Exception e) {
				log.Info(string.Format("File {0} could not be read: {1}", path_to_file, e.Message));
			}
			return false;
		}

		private string StreamsFileData() {
			// The two com.dorsator lines must stay, or EnsureCorrectStreamsFile rewrites the file
			// on every pass.
			return @"# StreamsList is a UTF-8 encoded .txt file that helps you specify alternate streams,
# xattrs and resource forks white list. It supports ""?"" and ""*"" wildcard symbols.
#
#
com.apple.FinderInfo
com.apple.metadata:_kMDItemUserTags
com.apple.ResourceFork
com.apple.metadata:kMDItemFinderComment
com.dorsator.*
user.com.dorsator.*
        ";
		}

		private string IgnoreListFileData() {
			return @"# IgnoreList is a UTF-8 encoded .txt file that helps you specify single files, paths and rules
# for ignoring during the synchronization job. It supports ""?"" and ""*"" wildcard symbols.
#
#
# OS generated files #
.DS_Store
.Spotlight-V100
.Trashes
~*
ehthumbs.db
desktop.ini
Thumbs.db
._*
.OH_STATE
_gsdata_
_cleanup.gss
lock.gsl
";
		}

		 private string ConfigFileData() {
			// The doubled braces are literal braces for String.Format. {6} is written unquoted so
			// use_gui is a JSON boolean. The login and password are A–Z only, so they need no
			// escaping.
			return string.Format(@"
{{
    ""agree_to_EULA"" : ""yes"", // for v2.x
    // path to folder where Sync will store its internal data,
    // folder must exist on disk
    ""storage_path"" : ""{0}"",
    // archive time
    ""sync_trash_ttl"" : 30,
    // run Sync in GUI-less mode true or false
    ""use_gui"" : {6},
    ""check_for_updates"" : false,
    ""display_new_version"" : false,
    ""webui"" : {{
        // IP address and port to access HTTP API
        ""listen"" : ""{1}:{2}"",
        // login and password for HTTP basic authentication
        // authentication is optional, but it's recommended to use some
        // secret values unique for each Sync installation
        ""login"" : ""{3}"",
        ""password"" : ""{4}"",
        // replace xxx with API key received from BitTorrent
        ""api_key"" : ""{5}""
    }}
}}
  
", this.fix_btsync_path(this.bittorrent_sync_data_dir), this.local_ip_address, this.local_ip_port, this.bittorrent_sync_login,
				this.bittorrent_sync_password, this.bittorrent_sync_api_key, (this.btsync_gui ? "true": "false")
				);

		}

		/** GetLocalBTSyncExeFolder() - determine the folder where the local BTSync client is located 
		 * 
		 * This is the folder of the executing assembly.
		 * 
		 */
		private string GetLocalBTSyncExeFolder() {
			return (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
		}

		/** find_installed_btsync_path() - return the path to the installed BTSync exe 
		 * 
		 * This looks in the registry at HKEY_CURRENT_USER and if it finds a local install, it returns the path
		 * to BTSync.exe in that install, if it is not there, a null string is instead returned to the caller
		 * 
		 */
		private string find_installed_btsync_path() {
			string exe_path = null;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(String.Format(@"{0}\{1}", @"Software\\Classes\\Applications\\BTSync.exe", @"shell\\open\\command"))) {
				if (key != null) {
					object o = key.GetValue("");
					if (!(o is string)) {
						return null;
					}
					exe_path = (string) o;
					// The command is expected as a quoted path followed by arguments, and parts[1]
					// is the path. For example, "C:\x\BTSync.exe" "%1" gives C:\x\BTSync.exe. An
					// unquoted command gives fewer than 2 parts and null.
					var parts = exe_path.Split('\"');
					if (parts.Length < 2) {
						return null;
					}
					log.Debug("BTSync exe is " + exe_path);
					exe_path = parts[1];
					key.Close();
				}
			}
			return (exe_path);
		}

		private String GetProcessNameForBittorrentSync() {
			// The process name follows the same bitness test as the exe chosen in
			// GetPathForBitTorrentSyncExe.
			if (CSCheck64Bit.Is64BitOperatingSystem()) {
				return BITTORRENT_SYNC_PROCESS_NAME_64BIT;
			} else {
				return BITTORRENT_SYNC_PROCESS_NAME;
			}
		}

		private String GetPathForBitTorrentSyncExe() {
			string local_exe_path = null;
			// Since bittorrent_sync_use_installed is false, the exe next to this assembly is used.
			// The result is never null: a missing file is only logged here, and
			// StartBitTorrentSync refuses to launch it.
			if (this.bittorrent_sync_use_installed) {
				local_exe_path = find_installed_btsync_path();
			}
			if (local_exe_path != null) {
				return local_exe_path;
			}

			if (local_exe_path == null) {
				local_exe_path = String.Format(@"{0}\{1}",
					this.GetLocalBTSyncExeFolder(),
					CSCheck64Bit.Is64BitOperatingSystem() ? BITTORRENT_SYNC_EXE_64BIT_NAME : BITTORRENT_SYNC_EXE_NAME);
				if (!File.Exists(local_exe_path)) {
					log.Warn(String.Format("File {0} does not exist.", local_exe_path));
				}
				log.Debug("using BTSync.exe as " + local_exe_path);
			}
			return local_exe_path;
		}

		private bool isDebugOn() {
			// Debug state is the presence of debug.txt in the data directory, not the
			// btsync_logging field.
			return File.Exists(Environment.ExpandEnvironmentVariables(this.btsync_debug_text_file_name()));
		}

		private void DebugOn() {
			if (!isDebugOn()) {
				var pathname = Environment.ExpandEnvironmentVariables(this.btsync_debug_text_file_name());
				try {
					File.WriteAllText(pathname, "FFFFFFFF");
				} catch (Exception e) {
					log.Warn(String.Format("Cannot turn on sync logging: {0}", e.ToString()));
				}
				// DebugOn restarts only when the file was absent. DebugOff below restarts in every
				// case.
				RestartBitTorrentSync();
			}
		}

		private void DebugOff() {
			if (isDebugOn()) {
				var pathname = Environment.ExpandEnvironmentVariables(this.btsync_debug_text_file_name());
				try {
					File.Delete(pathname);
				} catch (Exception e) {
					log.Warn(String.Format("Exception {0} while turning off debug", e.ToString()));
				}
			}
			RestartBitTorrentSync();
		}

		private string RandomString(int size) {
			StringBuilder builder = new StringBuilder();
			byte[] buffer = new byte[4];
			for (int i = 0; i < size; i++) {
				char ch;
				rand.GetBytes(buffer);
				// The modulo keeps the offset in 0..25, giving 'A' (65) to 'Z' (90). Fifteen
				// letters allow 26^15 strings.
				ch = System.Convert.ToChar(65 + (int)(BitConverter.ToUInt32(buffer, 0) % 26));
				builder.Append(ch);
			}
			return builder.ToString();
		}

		private void rotor_init() {
			this.bittorrent_sync_password = RandomString(15);
			this.bittorrent_sync_login = RandomString(15);
		}


		/* Stuff in support of interface members 
		 * 
		 */
		public override string BookKeepingDirectory { get { return ".sync"; } }

		public override bool Debug {
			get { return this.btsync_logging; }
			set { this.btsync_logging = value; }
		}

		public override bool SyncNowCapable { get { return false; } }

		public override bool AlwaysSyncing { get { return (true); } }
        
		public override string SyncStatusText { get { return this.sync_status_text; } }

		public override bool Paused {
			set {
				// Pausing only asks for a graceful shutdown, which also stops updates. If the
				// engine refuses, it keeps running. Unpausing starts it, and updates resume only
				// if the start succeeds. Setting the same value again only stores it.
				if (value) {
					if (!this._m_paused) {
						this.GracefullyShutdownBitTorrentSync();
					}
					this._m_paused = value;
				} else {
					if (this._m_paused) {
						this.StartBitTorrentSync();
					}
					this._m_paused = value;
				}
			}
			get { return (this._m_paused); }
		}

		private UpdateSyncStatusDelegate _m_update_status;
		private BTSyncIFApi apiv2;
	}
}
