/*
 * Stand-in for the broker's HTTP management API, in the shape the client speaks (users carry a
 * boolean "administrator"). All state is in memory, loaded from a definitions file; only the
 * endpoints the client calls are served, behind Basic authentication against the users.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManagementApi
{
    public class ManagementApiServer
    {
        private readonly JObject state;
        private readonly HttpListener listener = new HttpListener();

        public ManagementApiServer(string definitionsPath)
        {
            state = JObject.Parse(File.ReadAllText(definitionsPath));
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        // One request at a time, so the state needs no lock.
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; } // the listener was stopped
                try { Handle(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            if (!Authenticated(request.Headers["Authorization"]))
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"management\"");
                return;
            }
            // Each segment is decoded on its own, so the default vhost "%2F" stays one segment.
            var path = request.RawUrl.Split('?')[0].Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            var body = request.HasEntityBody ? JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()) : null;
            var result = Route(request.HttpMethod, path, body);
            if (result == null)
            {
                response.StatusCode = 404;
            }
            else if (request.HttpMethod != "GET")
            {
                // Every successful write answers 204 in this stub, whether an item was created or
                // updated, unlike the broker's management API, which answers 201 when a PUT
                // creates a user or permission.
                response.StatusCode = 204;
            }
            else
            {
                response.ContentType = "application/json";
                response.OutputStream.Write(Encoding.UTF8.GetBytes(result.ToString(Formatting.None)));
            }
        }

        private bool Authenticated(string header)
        {
            if (header == null || !header.StartsWith("Basic ")) return false;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            return pair.Length == 2 && Items("users").Any(u => (string)u["name"] == pair[0] && (string)u["password"] == pair[1]);
        }

        // Returns the answer to a GET, a non-null token for a write that was done, or null for 404.
        private JToken Route(string method, string[] p, JObject body)
        {
            if (p.Length < 2 || p[0] != "api") return null;
            switch (method + " " + p[1] + "/" + (p.Length - 2))
            {
                case "GET users/0":
                    return new JArray(Items("users").Select(u => new JObject { ["name"] = u["name"], ["administrator"] = u["administrator"] }));
                case "PUT users/1":
                    var user = Find("users", u => (string)u["name"] == p[2]) ?? Add("users", new JObject { ["name"] = p[2] });
                    user["administrator"] = body["administrator"];
                    user["password"] = body["password"];
                    return user;
                case "DELETE users/1":
                    return Remove("users", u => (string)u["name"] == p[2], "permissions", x => (string)x["user"] == p[2]);
                case "GET permissions/2":
                    return Find("permissions", x => (string)x["vhost"] == p[2] && (string)x["user"] == p[3]);
                case "PUT permissions/2":
                    var permission = Find("permissions", x => (string)x["vhost"] == p[2] && (string)x["user"] == p[3])
                        ?? Add("permissions", new JObject { ["user"] = p[3], ["vhost"] = p[2] });
                    foreach (var name in new[] { "configure", "write", "read" }) permission[name] = body[name];
                    return permission;
                case "GET queues/0":
                    return Items("queues");
                case "GET queues/2":
                    return Find("queues", q => Named(q, p[2], p[3]));
                case "DELETE queues/2":
                    return Remove("queues", q => Named(q, p[2], p[3]), "bindings",
                        b => (string)b["vhost"] == p[2] && (string)b["destination_type"] == "queue" && (string)b["destination"] == p[3]);
                case "GET exchanges/0":
                    return Items("exchanges");
                case "DELETE exchanges/2":
                    return Remove("exchanges", e => Named(e, p[2], p[3]), "bindings", b => Source(b, p[2], p[3]));
                case "GET exchanges/4" when p[4] == "bindings" && p[5] == "source":
                    return Find("exchanges", e => Named(e, p[2], p[3])) == null ? null
                        : new JArray(Items("bindings").Where(b => Source(b, p[2], p[3])));
                case "GET channels/0":
                    return Items("channels");
            }
            return null;
        }

        private JArray Items(string key) => (JArray)state[key];

        private JToken Find(string key, Func<JToken, bool> match) => Items(key).FirstOrDefault(match);

        private JToken Add(string key, JObject item)
        {
            Items(key).Add(item);
            return item;
        }

        // Removes the matching item and what depends on it; null when there is no such item.
        private JToken Remove(string key, Func<JToken, bool> match, string dependents, Func<JToken, bool> dependsOn)
        {
            var item = Find(key, match);
            if (item == null) return null;
            item.Remove();
            foreach (var dependent in Items(dependents).Where(dependsOn).ToList()) dependent.Remove();
            return item;
        }

        private static bool Named(JToken item, string vhost, string name) =>
            (string)item["vhost"] == vhost && (string)item["name"] == name;

        private static bool Source(JToken binding, string vhost, string exchange) =>
            (string)binding["vhost"] == vhost && (string)binding["source"] == exchange;
    }
}
