namespace com.dorsator.sync {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Web;

	using Newtonsoft.Json;

	/** BTSyncIFApi - client for the v2 HTTP API of the local sync engine
	 * 
	 * The engine answers at http://ip:port/api/v2/{path} with the same Basic authentication as the
	 * v1 calls made by BTSyncIF.BitTorrentSyncCall.
	 */
	public class BTSyncIFApi {
		private string ip;
		private string port;
		private string login;
		private string password;

		private readonly log4net.ILog log =
			log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public BTSyncIFApi(string ip, string port, string login, string password) {
			this.ip = ip;
			this.port = port;
			this.login = login;
			this.password = password;
		}

		/** CallAPIV2() - make one call to the v2 API
		 * 
		 * @param http_method is GET (parameters sent as a query string) or POST (parameters sent as a JSON object)
		 * @param path is the API path below /api/v2/ (for example "folders")
		 * @param parameters is a Dictionary<string,string> of the parameters
		 * 
		 * @return the parsed JSON answer (a JToken)
		 */
		public object CallAPIV2(string http_method, string path, Dictionary<string, string> parameters) {
			var url = new StringBuilder(String.Format(@"http://{0}:{1}/api/v2/{2}", ip, port, path));
			if (http_method == "GET" && parameters != null && parameters.Count > 0) {
				string separator = "?";
				foreach (var kvp in parameters) {
					url.Append(String.Format("{0}{1}={2}", separator, HttpUtility.UrlEncode(kvp.Key), HttpUtility.UrlEncode(kvp.Value)));
					separator = "&";
				}
			}
			string encoded = System.Convert.ToBase64String(
				System.Text.Encoding.UTF8.GetBytes(String.Format("{0}:{1}", login, password)));

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.ToString());
			request.Headers.Add("Authorization", String.Format(@"Basic {0}", encoded));
			request.Accept = "application/json";
			request.Method = http_method;
			request.UserAgent = OHUserAgent.Name();
			if (http_method == "POST") {
				byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(parameters ?? new Dictionary<string, string>(), Formatting.None));
				request.ContentType = "application/json";
				request.ContentLength = body.Length;
				using (var stream = request.GetRequestStream()) {
					stream.Write(body, 0, body.Length);
				}
			}
			using (var response = (HttpWebResponse)request.GetResponse())
			using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
				string responseString = sr.ReadToEnd();
				log.Debug(String.Format("CallAPIV2 {0} {1}: {2} bytes", http_method, path, responseString.Length));
				return new JsonSerializer().Deserialize(new JsonTextReader(new StringReader(responseString)));
			}
		}
	}
}
