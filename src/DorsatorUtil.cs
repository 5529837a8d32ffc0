using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using com.dorsator.apiclient;
using log4net;
using Microsoft.Win32;

namespace com.dorsator.sync
{
    /// <summary>
    /// DorsatorUtil: the application's global state and the helpers shared by its parts.
    /// </summary>
    public static class DorsatorUtil
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum GlobalAppState { UNINITIALIZED, IDLE, NEED_PASSWORD, OFFLINE };

        public static volatile GlobalAppState globalAppState = GlobalAppState.UNINITIALIZED;
        public static volatile string DorsatorSyncDomain = String.Empty;

        private const string startupListRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string startupListValueName = "DorsatorSync";

        /// <summary>
        /// RetrieveDorsatorSyncBaseFolder: the DorsatorSync folder in the user's profile, created if
        /// missing, with its trailing separator. It runs in UserPreferences' static initializer, so a
        /// failure is logged and never thrown.
        /// </summary>
        public static string RetrieveDorsatorSyncBaseFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorsatorSync") + Path.DirectorySeparatorChar;
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                log.Error(String.Format("Cannot create the base folder {0}: {1}", folder, exc.Message));
            }
            return (folder);
        }

        /// <summary>
        /// EncryptString: protects plain_value for the current user.
        /// </summary>
        public static void EncryptString(string plain_value, out byte[] encrypted_value)
        {
            encrypted_value = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain_value), null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// DecryptString: the reverse of EncryptString.
        /// </summary>
        public static void DecryptString(out string plain_value, byte[] encrypted_value)
        {
            plain_value = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted_value, null, DataProtectionScope.CurrentUser));
        }

        public static void AddAppToStartupList()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(startupListRegKey))
            {
                key.SetValue(startupListValueName, Application.ExecutablePath, RegistryValueKind.String);
            }
        }

        public static bool ExistsAppInStartupList()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(startupListRegKey, false))
            {
                return (key != null && key.GetValue(startupListValueName) != null);
            }
        }

        public static void RemoveAppFromStartupList()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(startupListRegKey, true))
            {
                if (key != null)
                {
                    key.DeleteValue(startupListValueName, false);
                }
            }
        }

        /// <summary>
        /// GetUNCPath: a path on a mapped network drive in its UNC form (the mapping's RemotePath under
        /// HKCU\Network); any other path as it is.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            if (path.Length >= 2 && path[1] == ':')
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Network\" + path.Substring(0, 1), false))
                {
                    string remote_path = (key == null) ? null : key.GetValue("RemotePath") as string;
                    if (!String.IsNullOrEmpty(remote_path))
                    {
                        return (remote_path.TrimEnd('\\') + path.Substring(2));
                    }
                }
            }
            return (path);
        }

        /// <summary>
        /// VerifyAndStoreCreds: asks the hub for the credential service info; when it answers, the
        /// info, the endpoint and the login are stored as verified.
        /// </summary>
        public static bool VerifyAndStoreCreds(string endpoint, string email, string password)
        {
            OhApi api = new OhApi(endpoint, email, password);
            Dictionary<string, string> service_info = api.GetCredentialServiceInfo();
            if (null == service_info)
            {
                return (false);
            }
            UserPreferences.StoreCredentialServiceInfo(service_info, true);
            UserPreferences.pref_endpoint = endpoint;
            UserPreferences.pref_email = email;
            UserPreferences.pref_password = password;
            UserPreferences.pref_credsVerified = true;
            UserPreferences.Save();
            DorsatorSyncDomain = endpoint;
            return (true);
        }

        public static void ReportException(Exception e, string email)
        {
            log.Error(String.Format("Exception for user {0}", email), e);
        }
    }
}
