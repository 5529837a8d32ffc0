// Stand-in for the hub, the sign-in and sync recipe service that OhApi talks to. It is not the
// hub: its users, their service info and their buckets come from users.json beside Hub.exe.
// Started as: mono Hub.exe [http://127.0.0.1:PORT/]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HubStandIn
{
    static class Hub
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            JArray users = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("hub stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine(request.HttpMethod + " " + path);
                if (path == "/credentials")
                {
                    JToken user = FindUser(users, request);
                    if (user == null)
                    {
                        Answer(context, 401, new JObject(new JProperty("message", "unauthorized")));
                    }
                    else
                    {
                        Answer(context, 200, user["service_info"]);
                    }
                }
                else if (path == "/recipe")
                {
                    // An unknown email gets no buckets.
                    JObject buckets = new JObject();
                    foreach (JToken user in users.Where(u => (string)u["email"] == request.QueryString["email"]))
                    {
                        foreach (JToken bucket in user["buckets"])
                        {
                            buckets[(string)bucket["id"]] = new JObject(
                                new JProperty("name", bucket["name"]), new JProperty("sync_secret", bucket["sync_secret"]));
                        }
                    }
                    Answer(context, 200, new JObject(new JProperty("buckets", buckets)));
                }
                else
                {
                    Answer(context, 404, new JObject(new JProperty("message", "not found")));
                }
            }
        }

        // The user whose email and password the request's Basic authorization carries, or null.
        static JToken FindUser(JArray users, HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Basic "))
            {
                return null;
            }
            string[] email_password = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new char[] { ':' }, 2);
            return users.FirstOrDefault(u => email_password.Length == 2
                && (string)u["email"] == email_password[0] && (string)u["password"] == email_password[1]);
        }

        static void Answer(HttpListenerContext context, int status, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
