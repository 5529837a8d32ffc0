// Stand-in for the sync engine (BTSync_x64.exe) that BTSyncIF starts and drives. It is not the
// engine: it syncs nothing and makes no network connections. It answers the engine's local HTTP API
// calls that BTSyncIF makes, keeps its folder list in storage_path, and exits on client/shutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BTSyncStandIn
{
    static class Program
    {
        static string storage_path;
        static string login;
        static string password;
        static bool logging;
        static string owner = "";

        static string FoldersFile { get { return Path.Combine(storage_path, "folders.json"); } }
        static string PeersFile { get { return Path.Combine(storage_path, "peers.json"); } }

        // Started as: BTSync_x64.exe /config "<config file>"
        static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "/config");
            if (at < 0 || at + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: BTSync_x64.exe /config <file>");
                return 2;
            }
            // The config is JSON with // comments, as BTSyncIF writes it.
            JObject config = JObject.Parse(File.ReadAllText(args[at + 1]));
            storage_path = (string)config["storage_path"];
            login = (string)config["webui"]["login"];
            password = (string)config["webui"]["password"];
            Directory.CreateDirectory(storage_path);
            logging = File.Exists(Path.Combine(storage_path, "debug.txt"));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://{0}/", (string)config["webui"]["listen"]));
            listener.Start();
            Log("started, listening on " + (string)config["webui"]["listen"]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                bool shutdown = false;
                try
                {
                    shutdown = Handle(context);
                }
                catch (Exception exc)
                {
                    Log("error: " + exc.Message);
                    Answer(context, 500, new JObject(new JProperty("error", 1), new JProperty("message", exc.Message)));
                }
                if (shutdown)
                {
                    Log("shutting down");
                    listener.Stop();
                    return 0;
                }
            }
        }

        static void Log(string line)
        {
            if (logging)
            {
                File.AppendAllText(Path.Combine(storage_path, "sync.log"), DateTime.Now.ToString("s") + " " + line + "\n");
            }
        }

        static bool Authorized(HttpListenerRequest request)
        {
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
            return request.Headers["Authorization"] == expected;
        }

        // Returns true when the engine is asked to shut down.
        static bool Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Log(request.HttpMethod + " " + request.RawUrl);
            if (!Authorized(request))
            {
                Answer(context, 401, new JObject(new JProperty("error", 401), new JProperty("message", "unauthorized")));
                return false;
            }
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/api")
            {
                Answer(context, 200, CallV1(request.QueryString["method"], request.QueryString));
            }
            else if (request.HttpMethod == "GET" && path == "/api/v2/folders")
            {
                Answer(context, 200, new JObject(new JProperty("data", new JObject(new JProperty("folders", LoadFolders())))));
            }
            else if (request.HttpMethod == "POST" && path == "/api/v2/owner")
            {
                JObject body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                owner = (string)body["username"] ?? "";
                File.WriteAllText(Path.Combine(storage_path, "owner"), owner);
                Answer(context, 200, new JObject(new JProperty("error", 0)));
            }
            else if (request.HttpMethod == "POST" && path == "/api/v2/client/shutdown")
            {
                Answer(context, 200, new JObject(new JProperty("error", 0)));
                return true;
            }
            else
            {
                Answer(context, 404, new JObject(new JProperty("error", 404), new JProperty("message", "no such call")));
            }
            return false;
        }

        static JToken CallV1(string method, System.Collections.Specialized.NameValueCollection query)
        {
            JArray folders = LoadFolders();
            string dir = query["dir"];
            string secret = query["secret"];
            switch (method)
            {
                case "get_folders":
                    return folders;
                case "add_folder":
                    if (String.IsNullOrEmpty(dir) || String.IsNullOrEmpty(secret))
                    {
                        return new JObject(new JProperty("error", 100), new JProperty("message", "dir and secret are required"));
                    }
                    foreach (JToken same_dir in folders.Where(f => (string)f["dir"] == dir).ToList())
                    {
                        same_dir.Remove();
                    }
                    folders.Add(new JObject(new JProperty("dir", dir), new JProperty("secret", secret)));
                    SaveFolders(folders);
                    return new JObject(new JProperty("error", 0));
                case "remove_folder":
                    foreach (JToken same_secret in folders.Where(f => (string)f["secret"] == secret).ToList())
                    {
                        same_secret.Remove();
                    }
                    SaveFolders(folders);
                    return new JObject(new JProperty("error", 0));
                case "get_folder_peers":
                    // It connects to no peers: only those that the peers file lists for the secret.
                    JObject peers = File.Exists(PeersFile) ? JObject.Parse(File.ReadAllText(PeersFile)) : new JObject();
                    return peers[secret ?? ""] as JArray ?? new JArray();
                default:
                    return new JObject(new JProperty("error", 1), new JProperty("message", "unknown method " + method));
            }
        }

        static JArray LoadFolders()
        {
            return File.Exists(FoldersFile) ? JArray.Parse(File.ReadAllText(FoldersFile)) : new JArray();
        }

        static void SaveFolders(JArray folders)
        {
            File.WriteAllText(FoldersFile, folders.ToString());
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
