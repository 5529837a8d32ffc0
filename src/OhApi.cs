using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using com.dorsator.sync;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.dorsator.apiclient
{
    /// <summary>
    /// OhApi: client for the hub, the service that verifies a user's login and hands out the sync
    /// recipe. The endpoint is the hub's base address: a bare host gets https://, an address with a
    /// scheme is used as it is.
    /// </summary>
    public class OhApi
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string base_url;
        private string email;
        private string password;

        public OhApi(string endpoint, string email, string password)
        {
            this.base_url = (endpoint.Contains("://") ? endpoint : "https://" + endpoint).TrimEnd('/');
            this.email = email;
            this.password = password;
        }

        /// <summary>
        /// GetCredentialServiceInfo: the service info of a verified login, or null when the hub refuses
        /// the email and password (401). Any other failure throws.
        /// </summary>
        public Dictionary<string, string> GetCredentialServiceInfo()
        {
            try
            {
                JObject info = (JObject)Get("/credentials");
                Dictionary<string, string> result = new Dictionary<string, string>();
                foreach (KeyValuePair<string, JToken> kvp in info)
                {
                    result[kvp.Key] = (string)kvp.Value;
                }
                return (result);
            }
            catch (WebException we)
            {
                HttpWebResponse response = we.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response.Close();
                    log.Info(String.Format("Login refused for {0}", email));
                    return (null);
                }
                ExplainException.explain(we);
                throw;
            }
        }

        /// <summary>
        /// GetSyncRecipe: the user's buckets, each with its target folder, local_folder joined with the
        /// bucket's name (local_folder ends with its separator).
        /// </summary>
        public SyncRecipeV1 GetSyncRecipe(string local_folder)
        {
            JObject answer = (JObject)Get("/recipe?email=" + HttpUtility.UrlEncode(email));
            SyncRecipeV1 recipe = new SyncRecipeV1();
            JObject buckets = answer["buckets"] as JObject;
            if (buckets != null)
            {
                foreach (KeyValuePair<string, JToken> bucket in buckets)
                {
                    string name = (string)bucket.Value["name"];
                    recipe.buckets[bucket.Key] = new Dictionary<string, string>() {
                        { "name", name },
                        { "sync_secret", (string)bucket.Value["sync_secret"] },
                        { "target_folder", local_folder + name }
                    };
                }
            }
            return (recipe);
        }

        private object Get(string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(base_url + path);
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", email, password)));
            request.Headers.Add("Authorization", String.Format(@"Basic {0}", encoded));
            request.Accept = "application/json";
            request.Method = "GET";
            request.UserAgent = OHUserAgent.Name();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return (JToken.Parse(sr.ReadToEnd()));
            }
        }
    }
}
