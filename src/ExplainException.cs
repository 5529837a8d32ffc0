using System;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;

namespace com.dorsator.sync
{
    /// <summary>
    /// ExplainException: logs what is known of a failed web request, its status, the HTTP code and the
    /// body of the response when there is one.
    /// </summary>
    public static class ExplainException
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void explain(WebException we)
        {
            log.Error(String.Format("Web request failed with status {0}: {1}", we.Status, we.Message));
            HttpWebResponse response = we.Response as HttpWebResponse;
            if (null == response)
            {
                return;
            }
            log.Error(String.Format("HTTP status code {0} ({1})", (int)response.StatusCode, response.StatusDescription));
            try
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    log.Error("Response body: " + sr.ReadToEnd());
                }
            }
            catch (Exception exc)
            {
                log.Debug("No response body: " + exc.Message);
            }
        }
    }
}
