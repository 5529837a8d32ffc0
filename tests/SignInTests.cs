using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using com.dorsator.apiclient;
using Microsoft.Win32;
using Xunit;

namespace com.dorsator.sync.tests
{
    /// <summary>Sign-in and the recipe, through the hub's stand-in.</summary>
    public class SignInTests : IDisposable
    {
        private readonly string endpoint;
        private readonly Process hub;

        public SignInTests()
        {
            Helpers.ResetPreferences();
            UserPreferences.Initialize();
            hub = Helpers.StartHub(out endpoint);
        }

        public void Dispose()
        {
            hub.Kill();
        }

        private static VerifyCredentialsBox SignIn(string endpoint, string email, string password)
        {
            VerifyCredentialsBox box = null;
            Helpers.OnUiThread(() => {
                box = new VerifyCredentialsBox(endpoint, email, password);
                box.ShowDialog();
            }).Wait();
            return box;
        }

        [Fact]
        public void DialogStoresAVerifiedLogin()
        {
            VerifyCredentialsBox box = SignIn(endpoint, "ada@example.com", "lovelace");

            Assert.True(box.validated_credentials);
            // Load reads the registry again, so the checks below see what was saved, not only what
            // sits in memory.
            UserPreferences.Load();
            Assert.Equal(endpoint, UserPreferences.pref_endpoint);
            Assert.Equal("ada@example.com", UserPreferences.pref_email);
            Assert.True(UserPreferences.pref_credsVerified);
            Assert.Equal("127.0.0.1", UserPreferences.GetUserPrefString("hostname", ""));
            Assert.Equal(endpoint, DorsatorUtil.DorsatorSyncDomain);
        }

        [Theory]
        [InlineData("wrong")]
        [InlineData("")]
        public void DialogRefusesABadPassword(string password)
        {
            VerifyCredentialsBox box = SignIn(endpoint, "ada@example.com", password);

            Assert.False(box.validated_credentials);
            Assert.Equal("Unable to verify login information.", box.validation_failed_reason);
            Assert.False(UserPreferences.pref_credsVerified);
        }

        [Fact]
        public void UnreachableHubThrowsAndStoresNothing()
        {
            // No server listens on the fresh port, so the request fails with a WebException and
            // nothing may be stored.
            Assert.Throws<WebException>(() => DorsatorUtil.VerifyAndStoreCreds(
                String.Format("http://127.0.0.1:{0}", Helpers.FreePort()), "ada@example.com", "lovelace"));
            Assert.False(UserPreferences.pref_credsVerified);
        }

        [Fact]
        public void RecipeGivesEachBucketItsTargetFolder()
        {
            // The password is empty: the hub's recipe route reads only the email from the query.
            SyncRecipeV1 recipe = new OhApi(endpoint, "ada@example.com", "").GetSyncRecipe(UserPreferences.pref_dorsatorFolder);

            Assert.Equal(2, recipe.buckets.Count);
            Assert.Equal("Documents", recipe.buckets["b-docs"]["name"]);
            Assert.Equal("ADOCUMENTSSECRET0000000000000001", recipe.buckets["b-docs"]["sync_secret"]);
            // Each target folder is the base folder plus the bucket's name.
            Assert.Equal(UserPreferences.pref_dorsatorFolder + "Photos", recipe.buckets["b-photos"]["target_folder"]);
        }
    }
}
