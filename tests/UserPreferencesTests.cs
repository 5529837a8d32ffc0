/*
 * Tests how UserPreferences moves its static fields to and from the registry key that
 * userPreferencesRegKey names, and which global app state it sets. The constructor resets registry
 * and fields, so each test starts from the defaults Helpers sets, and Stored reads a raw registry
 * value to check what was written rather than what the fields hold.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace com.dorsator.sync.tests
{
    public class UserPreferencesTests
    {
        public UserPreferencesTests()
        {
            Helpers.ResetPreferences();
        }

        /// <summary>
        /// Only called after something has written the key, since OpenSubKey gives null for a
        /// missing one.
        /// </summary>
        private static object Stored(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserPreferences.userPreferencesRegKey))
            {
                return key.GetValue(name);
            }
        }

        [Fact]
        public void FirstStartWritesTheDefaultsAndNeedsAPassword()
        {
            // With an empty registry Initialize writes the in-memory defaults and, with no
            // verified login, asks for a password.
            UserPreferences.Initialize();

            Assert.Equal(UserPreferences.pref_Version, Stored("Version"));
            Assert.Equal("hub.example", Stored("Endpoint"));
            Assert.Equal(60, Stored("SyncFrequency"));
            Assert.Equal(DorsatorUtil.GlobalAppState.NEED_PASSWORD, DorsatorUtil.globalAppState);
            Assert.Equal("hub.example", DorsatorUtil.DorsatorSyncDomain);
            // pref_launchAtStartup is true after the reset, so the app must be in the startup
            // list.
            Assert.True(DorsatorUtil.ExistsAppInStartupList());
        }

        [Theory]
        [InlineData(true, DorsatorUtil.GlobalAppState.IDLE)]
        [InlineData(false, DorsatorUtil.GlobalAppState.NEED_PASSWORD)]
        public void LaterStartLoadsTheDecryptedEmail(bool verified, DorsatorUtil.GlobalAppState state)
        {
            // Saves a verified or unverified email and a frequency of 300, then clears both in
            // memory before Initialize reads them back.
            UserPreferences.pref_email = "ada@example.com";
            UserPreferences.pref_credsVerified = verified;
            UserPreferences.pref_syncFreq = 300;
            UserPreferences.Save();
            // The stored email bytes must not hold the plain address.
            Assert.DoesNotContain("ada", System.Text.Encoding.UTF8.GetString((byte[])Stored("Email")));
            UserPreferences.pref_email = "";
            UserPreferences.pref_syncFreq = 60;
            DorsatorUtil.globalAppState = DorsatorUtil.GlobalAppState.UNINITIALIZED;

            UserPreferences.Initialize();

            Assert.Equal("ada@example.com", UserPreferences.pref_email);
            Assert.Equal(300, UserPreferences.pref_syncFreq);
            // A verified login gives IDLE, an unverified one NEED_PASSWORD.
            Assert.Equal(state, DorsatorUtil.globalAppState);
        }

        [Theory]
        [InlineData(0)]     // an older layout
        [InlineData(null)]  // a broken one: no version
        public void OldOrBrokenLayoutIsWrittenAnew(int? version)
        {
            // A stale endpoint with the old version 0, or with no version at all, must be
            // discarded.
            UserPreferences.SetUserPrefString("Endpoint", "stale.example");
            if (version.HasValue)
            {
                UserPreferences.SetUserPrefDWORD("Version", version.Value);
            }

            // Load reports false and writes the layout anew, with the current version and
            // hub.example as endpoint.
            Assert.False(UserPreferences.Load());

            Assert.Equal(UserPreferences.pref_Version, Stored("Version"));
            Assert.Equal("hub.example", Stored("Endpoint"));
        }

        [Fact]
        public void NamedPreferencesWriteTheirDefaultOnFirstRead()
        {
            // The first read stores its default 7, so the later read with 9 still returns 7;
            // strings work the same way.
            Assert.Equal(7, UserPreferences.GetUserPrefDWORD("SyncUI", 7));
            Assert.Equal(7, UserPreferences.GetUserPrefDWORD("SyncUI", 9));
            Assert.Equal("a", UserPreferences.GetUserPrefString("Name", "a"));
            Assert.Equal("a", UserPreferences.GetUserPrefString("Name", "b"));
            Assert.Equal(7, Stored("SyncUI"));
        }

        [Fact]
        public void CredentialServiceInfoKeepsStoredValuesAndKnownKeysOnly()
        {
            // The second call keeps the first's api_subdomain, adds sync_subdomain and drops the
            // unknown secret key, while hostname stays hub.example.
            UserPreferences.StoreCredentialServiceInfo(new Dictionary<string, string> { { "api_subdomain", "api2" } }, false);
            UserPreferences.StoreCredentialServiceInfo(new Dictionary<string, string> { { "sync_subdomain", "sync2" }, { "secret", "x" } }, true);

            Assert.Equal("api2", UserPreferences.ApiSubdomain());
            Assert.Equal("sync2", UserPreferences.SyncSubdomain());
            Assert.Equal("hub.example", Stored("hostname"));
            Assert.Null(Stored("secret"));
        }

        [Fact]
        public void StartupListFollowsLaunchAtStartup()
        {
            // After Save and Load the startup entry is absent when the flag is false and present
            // again when it is true.
            UserPreferences.pref_launchAtStartup = false;
            UserPreferences.Save();
            UserPreferences.Load();
            Assert.False(DorsatorUtil.ExistsAppInStartupList());

            UserPreferences.pref_launchAtStartup = true;
            UserPreferences.Save();
            UserPreferences.Load();
            Assert.True(DorsatorUtil.ExistsAppInStartupList());
        }
    }
}
