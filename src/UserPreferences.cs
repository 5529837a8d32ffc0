/// <summary>
/// UserPreferences.cs:  This static object maintains the saved preferences of the host computer.
///    It also holds the email, password and secret access key in SecureStrings.  This object uses
///    Microsoft.Win32 to locate the preferences registry entries.
///    
///    These objects are defined within a subkey of the Current User with a path name of 
///    \HKEY_CURRENT_USER\Software\Dorsator\DorsatorSync.
/// </summary>
using System;
using System.Collections.Generic;
using com.dorsator.apiclient;
using Microsoft.Win32;
using log4net;
using System.Reflection;
using System.Security;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace com.dorsator.sync
{
    public class UserPreferences
    {
        #region PrivateMemberVariables
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static volatile SecureString pref_ssEmail = null;
        private static volatile SecureString pref_ssPassword = null;
        private static volatile SecureString pref_ssSecretAccessKey = null;
        #endregion

        #region Init/Save/Load

        /// <summary>
        /// pref_Version is a tag to track changes that govern the preferences tab.  It is 
        /// mirrored by the version number in the registry.  
        /// Any changes needed to Windows Registry should update the pref_Version number.
        /// </summary>
        public const int pref_Version = 1;
        public const string userPreferencesRegKey = @"Software\Dorsator\DorsatorSync";

        public static volatile string pref_endpoint = "hub.example";
        public static volatile int pref_syncFreq = 60;
        public static volatile bool pref_syncAutomatically = true;
        public static volatile bool pref_launchAtStartup = true;
        public static volatile bool pref_synclogging = false;
        public static volatile bool pref_syncui = false;
        public static volatile string pref_apiKeyId = "";
        public static volatile bool pref_credsVerified = false;
        /// <summary>
        /// This runs during static initialization, so a failure in RetrieveDorsatorSyncBaseFolder
        /// makes the whole class unusable.
        /// </summary>
        public static volatile string pref_dorsatorFolder = DorsatorUtil.RetrieveDorsatorSyncBaseFolder();

        // Default field values
        private static Dictionary<string, string> default_credential_dict = new Dictionary<string, string>() {
            { "default_app", "workspaces" },
            { "sync_subdomain", "sync" },
            { "api_subdomain", "api" },
            { "hostname", "hub.example" }
        };

        /// <summary>
        /// Email property get and set.  The value is held in a SecureString.
        /// </summary>
        static unsafe public string pref_email
        {
            get { 
                // SecureStringToBSTR throws on a null SecureString, so this getter is valid only
                // after the setter has run once.
                return Marshal.PtrToStringBSTR(Marshal.SecureStringToBSTR(pref_ssEmail));
            }
            set { 
                // A null value throws here. An empty value yields an empty SecureString rather
                // than null, so the getter still works.
                if (0 == value.Length)
                {
                    pref_ssEmail = new SecureString();
                    return;
                }
                // The SecureString copies the pinned chars. The managed string and char array stay
                // in memory until collected.
                fixed (char*
                          c = value.ToCharArray()) { pref_ssEmail = new SecureString(c, value.Length); }
               
            }
        }
        /// <summary>
        /// Password property get and set.  The value is held in a SecureString.
        /// </summary>
        static unsafe public string pref_password
        {
            get
            {
                return Marshal.PtrToStringBSTR(Marshal.SecureStringToBSTR(pref_ssPassword));
            }
            set {
                if (0 == value.Length)
                {
                    pref_ssPassword = new SecureString();
                    return;
                }
                fixed (char* c = value.ToCharArray()) { pref_ssPassword = new SecureString(c, value.Length); }
            }
        }

        static unsafe public string pref_secret_access_key
        {
            get {
                // The same null and empty rules as pref_email apply.
                return Marshal.PtrToStringBSTR(Marshal.SecureStringToBSTR(pref_ssSecretAccessKey));
            }
            set {
                if (value.Length == 0)
                {
                    pref_ssSecretAccessKey = new SecureString();
                    return;
                }
                fixed (char* c = value.ToCharArray()) { pref_ssSecretAccessKey = new SecureString(c, value.Length); }

                } 
        }

        /// <summary>
        /// Initialize:  Initializes the local store preferences from the current machine's registry.  If the preferences
        /// do not exist or cannot be loaded, an initial registry is generated with some initial values
        /// </summary>
        static public void Initialize()
        {
            // The getters fail on a null SecureString, so all three are set to empty before Load
            // or Save reads pref_email.
            pref_email = String.Empty;
            pref_password = String.Empty;
            pref_secret_access_key = String.Empty;

            // Load() runs only when the subkey exists. Its own failure path already saves, so a
            // false result here can lead to Save() running twice.
            if (DoPreferencesExists() == true && Load() == true)
            {
                if (pref_credsVerified)
                {
                    // We have the saved creds, go into idle mode and wait for the status thread
                    // to indicate the presence of a network
                    DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.IDLE;
                } else
                {
                    DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.NEED_PASSWORD;
                }
            }
            else
            {
                // No preferences exists -- genenerate initial preferences and save
                log.Debug("Initialize: creating preferences");
                // Save also sets globalAppState, because this branch leaves it unset.
                Save();
            }

            // Initialize DorsatorUtil with the global variables
            DorsatorUtil.DorsatorSyncDomain = pref_endpoint;
            return;
            
        }

        /// <summary>
        /// DoesPreferencesExists:  Checks to see the existence of the specified user preferences.
        /// </summary>
        /// <returns></returns>
        static public bool DoPreferencesExists()
        {
            // The key is opened writable although only existence is checked. Without write access
            // this throws rather than returning false.
            RegistryKey cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
            if (null == cu)
            {
                log.Debug("Preferences DO NOT Exist");
                return (false);
            }
            cu.Close();
            log.Debug("Preferences OK");
            return (true);
        }

        /// <summary>
        /// Load: loads the users preferences from the Windows registry
        /// </summary>
        /// <returns></returns>
        static public bool Load()
        {
            byte[] encrypted_value;
            string plain_value;

            RegistryKey cu = null;

            try
            {
                cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);

                // A missing subkey leaves cu null and a missing "Version" value makes the unboxing
                // cast throw. Both reach the catch below, which rewrites every value from the
                // current in-memory fields and returns false.
                int reg_verno = (int)cu.GetValue("Version");

                // Only a registry version at or above pref_Version is read. An older layout is
                // replaced wholesale by Save() with the in-memory values, so bumping pref_Version
                // discards existing user settings on the next start.
                if (reg_verno >= pref_Version)
                {
                    encrypted_value = (byte[])cu.GetValue("Email");
                    // The decrypted email goes through the pref_email setter, so a null
                    // plain_value would throw there and take the catch path.
                    DorsatorUtil.DecryptString(out plain_value, encrypted_value);
                    pref_email = plain_value;

                    encrypted_value = (byte[])cu.GetValue("Password");
                    pref_password = String.Empty;

                    pref_endpoint = (string)cu.GetValue("Endpoint");
                    pref_syncFreq = (int)cu.GetValue("SyncFrequency");
                    // Save writes these flags as DWORD 1 or 0, so any nonzero value reads back as
                    // true.
                    pref_syncAutomatically = ((int)cu.GetValue("SyncAutomatically") != 0);
                    pref_launchAtStartup = ((int)cu.GetValue("LaunchAtStartup") != 0);
                    pref_credsVerified = ((int)cu.GetValue("CredsVerified") != 0);

                    // "BaseFolder" is written by Save but not read here; the folder is always
                    // recomputed.
                    pref_dorsatorFolder = DorsatorUtil.RetrieveDorsatorSyncBaseFolder();

                    // The startup registration is re-applied on every successful load, so it
                    // follows the stored flag even if it was changed outside the app.
                    UpdateLaunchAtStartup(pref_launchAtStartup);

                    // Extension bits
                    pref_synclogging = ((int)cu.GetValue("SyncLogging") != 0);
                    pref_syncui = ((int)cu.GetValue("SyncUI") != 0);
                    return (true);
                }
                else
                {
                    log.Debug("Registry has old preferences ");
                    Save();
                    UpdateLaunchAtStartup(pref_launchAtStartup);
                    return (false);
                }

            } catch (Exception exc)
            {
                log.Error("Preferences - exception " + exc.Message);
                Save();
                UpdateLaunchAtStartup(pref_launchAtStartup);
                return (false);
            } finally
            {
                if (cu != null)
                {
                    cu.Close();
                }
            }
        }

        /// <summary>
        /// Save: saves the user preferences to the Windows registry.
        /// </summary>
        static public bool Save()
        {
            log.Debug("UserPreferences: Save");

            // The order matters. Missing credentials win over being offline, and IDLE is set only
            // from UNINITIALIZED, so a state already reached elsewhere is kept.
            if (false == pref_credsVerified && pref_email.Length == 0)
            {
                DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.NEED_PASSWORD;
            }
            else if (false == NetworkInterface.GetIsNetworkAvailable())
            {
                DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.OFFLINE;
            }
            else if (DorsatorUtil.GlobalAppState.UNINITIALIZED == DorsatorUtil.globalAppState)
            {
                DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.IDLE;
            }
            // otherwise leave the App State unchanged

            byte[] byte_value;

            RegistryKey cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
            if (null == cu)
            {
                cu = Registry.CurrentUser.CreateSubKey(userPreferencesRegKey);
            }
            // Version is written first and always as the current pref_Version, so the next Load
            // accepts this layout.
            cu.SetValue("Version", pref_Version, RegistryValueKind.DWord);
            // Encrypt the user email and password before saving them in the registry.
            DorsatorUtil.EncryptString(pref_email, out byte_value);
            cu.SetValue("Email", byte_value, RegistryValueKind.Binary);

            DorsatorUtil.EncryptString(pref_password, out byte_value);
            cu.SetValue("Password", byte_value, RegistryValueKind.Binary);

            cu.SetValue("Endpoint", pref_endpoint, RegistryValueKind.String);
            cu.SetValue("SyncFrequency", pref_syncFreq, RegistryValueKind.DWord);
            // A bool passed with RegistryValueKind.DWord is stored as 1 or 0, matching the "!= 0"
            // reads in Load.
            cu.SetValue("SyncAutomatically", pref_syncAutomatically, RegistryValueKind.DWord);
            cu.SetValue("LaunchAtStartup", pref_launchAtStartup, RegistryValueKind.DWord);
            cu.SetValue("CredsVerified", pref_credsVerified, RegistryValueKind.DWord);
            cu.SetValue("BaseFolder", pref_dorsatorFolder, RegistryValueKind.String);

            // Extension bits for syncing logging and UI updating
            cu.SetValue("SyncLogging", pref_synclogging, RegistryValueKind.DWord);
            cu.SetValue("SyncUI", pref_syncui, RegistryValueKind.DWord);

            cu.Close();
            return (true);
        }
        #endregion

        #region GetterSetters -- Associations between windows registry hives and the UserPreferences object

        /// <summary>
        /// UpdateLaunchAtStartup - registers (or removes) the DorsatorSyncApp when "Launch at startup" is
        /// chosen via user preferences
        /// </summary>
        /// <param name="launch_at_startup"></param>
        static public void UpdateLaunchAtStartup(bool launch_at_startup)
        {
            if (launch_at_startup)
            {
                DorsatorUtil.AddAppToStartupList();
            }
            else
            {
                // Removal is attempted only when an entry exists. Adding is unconditional, so
                // AddAppToStartupList must tolerate an existing entry.
                if (DorsatorUtil.ExistsAppInStartupList())
                {
                    DorsatorUtil.RemoveAppFromStartupList();
                }
            }
            return;
        }

        static public void SetUserPrefString(string key, string value)
        {
            // This Microsoft.Win32 registry value will store a string value associated with key
            RegistryKey cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
            if (null == cu)
            {
                // This can never happen - unless someone is mucking with the registry...
                cu = Registry.CurrentUser.CreateSubKey(userPreferencesRegKey);
            }
            cu.SetValue(key, value, RegistryValueKind.String);
            cu.Close();
            return;
        }

        static public string GetUserPrefString(string key, string default_value)
        {
            // This Microsoft.Win32 registry value will get a string value associated with key
            RegistryKey cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
            if (null == cu)
            {
                // This can never happen - unless someone is mucking with the registry...
                cu = Registry.CurrentUser.CreateSubKey(userPreferencesRegKey);
            }
            // GetValue returns null for a missing name. A non-string value throws
            // InvalidCastException.
            string retval = (string)cu.GetValue(key);

            if (null == retval)
            {
                retval = default_value;
                // The default is written through a separate handle and then re-read on a fresh
                // handle (an open one may not see that write), so the caller gets what the
                // registry now holds.
                SetUserPrefString(key, default_value);
                cu.Close();
                cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
                retval = (string)cu.GetValue(key);
            }

            cu.Close();
            return (retval);
        }

        static public void SetUserPrefDWORD(string key, int value)
        {
            // This Microsoft.Win32 registry value will store a DWORD value associated with key
            RegistryKey cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
            if (null == cu)
            {
                // This can never happen - unless someone is mucking with the regsitry...
                cu = Registry.CurrentUser.CreateSubKey(userPreferencesRegKey);
            }
            cu.SetValue(key, value, RegistryValueKind.DWord);
            cu.Close();
            return;
        }

        static public int GetUserPrefDWORD(string key, int default_value)
        {
            // This Microsoft.Win32 registry value will get a DWORD value associated with key
            RegistryKey cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
            if (null == cu)
            {
                // This can never happen - unless someone is mucking with the registry...
                cu = Registry.CurrentUser.CreateSubKey(userPreferencesRegKey);
            }
            int retval;
            try
            {
                // A missing name yields null, and unboxing null to int throws
                // NullReferenceException, which triggers the default. A value of another kind
                // throws InvalidCastException, which is not caught.
                retval = (int)cu.GetValue(key);
            } catch (NullReferenceException)
            {
                SetUserPrefDWORD(key, default_value);
                cu.Close();
                cu = Registry.CurrentUser.OpenSubKey(userPreferencesRegKey, true);
                retval = (int)cu.GetValue(key);
            }
            cu.Close();
            return (retval);
        }

        static public void StoreCredentialServiceInfo(Dictionary<string, string> oh_creds, bool init_if_empty)
        {
            // Only the keys of default_credential_dict are stored. Other entries in oh_creds are
            // ignored.
            foreach (string key in default_credential_dict.Keys)
            {
                if (oh_creds.ContainsKey(key))
                {
                    SetUserPrefString(key, oh_creds[key]);
                }
                else
                {
                    if (init_if_empty)
                    {
                        // This writes the default only when the name is absent, so an existing
                        // stored value is never replaced.
                        GetUserPrefString(key, default_credential_dict[key]);
                    }
                }
            }
        }

        static private string pref_or_default(string key)
        {
            // A key not in default_credential_dict throws KeyNotFoundException before the registry
            // is touched.
            return (GetUserPrefString(key, default_credential_dict[key]));
        }

        static public string ApiSubdomain()
        {
            return (pref_or_default("api_subdomain"));
        }

        static public string SyncSubdomain()
        {
            return (pref_or_default("sync_subdomain"));
        }


        #endregion
    }
}
