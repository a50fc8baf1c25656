// STAND-IN: a small replacement for the timeline server that the client talks to, which cannot be
// had here. It keeps its state in memory, listens on 127.0.0.1 only, and does the work the client
// asks for: the v3 home and timelines API with change logs, the v2 tag combination list, the
// older-server tag timeline endpoint, and a plain sign-in (bearer tokens or any NTLM header).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TimelineServer
{
    public class TimelineServer : IDisposable
    {
        private const string EnvironmentHeaderPrefix = "ManicTime-Env-";
        private readonly string _serverVersion;
        private readonly string _user;
        private readonly string _password;
        private readonly string _authScheme;
        private readonly object _sync = new object();
        private readonly List<StoredTimeline> _timelines = new List<StoredTimeline>();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private string[] _tagCombinations = new string[0];
        private int _tagCombinationsVersion = 1;
        private HttpListener _listener;

        /// <summary>
        /// Without a user no sign-in is needed; with one, authScheme is "bearer" or "ntlm".
        /// </summary>
        public TimelineServer(string serverVersion = "4.0", string user = null, string password = null, string authScheme = "bearer")
        {
            _serverVersion = serverVersion;
            _user = user;
            _password = password;
            _authScheme = authScheme;
        }

        public string EnvironmentId { get; } = Guid.NewGuid().ToString();

        public string Url { get; private set; }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Removes the first changeCount changes of a timeline, as the server's log clean-up does.
        /// </summary>
        public void GarbageCollect(string timelineKey, int changeCount)
        {
            lock (_sync)
            {
                var timeline = _timelines.Single(t => t.Key == timelineKey);
                timeline.LastGarbageCollectedChangeId = (string)timeline.Changes[changeCount - 1]["changeId"];
                timeline.Changes.RemoveRange(0, changeCount);
            }
        }

        private async Task ListenAsync()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var path = "/" + string.Join("/", context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString));
                response.Headers["X-Server-Version"] = _serverVersion;
                response.Headers["X-Server-Environment-Id"] = EnvironmentId;
                Reply result;
                lock (_sync)
                    result = Route(context.Request, path, body);
                response.StatusCode = result.Status;
                if (result.ETag != null)
                    response.Headers["ETag"] = result.ETag;
                if (result.Challenge != null)
                    response.Headers["WWW-Authenticate"] = result.Challenge;
                if (result.Body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(result.Body.ToString());
                    response.ContentType = "application/json";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            response.Close();
        }

        private class Reply
        {
            public int Status = 200;
            public JToken Body;
            public string ETag;
            public string Challenge;
        }

        private static Reply Status(int status, JToken body = null) => new Reply { Status = status, Body = body };

        private Reply Route(HttpListenerRequest request, string path, string body)
        {
            var method = request.HttpMethod;
            if (path == "/token" && method == "POST")
                return IssueToken(body);
            var accept = request.Headers["Accept"] ?? "";
            if (!IsSignedIn(request.Headers["Authorization"]))
            {
                var challenge = _authScheme == "ntlm" ? "NTLM" : "Bearer realm=\"timelines\"";
                return new Reply { Status = 401, Challenge = challenge, Body = path == "/" ? Home(accept) : null };
            }
            if (path == "/" && method == "GET")
                return new Reply { Body = Home(accept) };
            if (path == "/personal/dayview/createservertagtimeline" && method == "POST")
                return new Reply { Body = new JObject { ["timelineKey"] = Create(null, "Tags", new JObject { ["name"] = "Tags", ["version"] = "1.0" }, EnvironmentId, null).Key } };
            if (path == "/tagcombinationlist")
                return TagCombinationList(method, request.Headers["If-None-Match"], body);
            if (path == "/timelines" && method == "GET")
                return new Reply { Body = new JObject { ["timelines"] = new JArray(FindTimelines(request).Select(t => ToResource(t, null))) } };
            if (path == "/timelines" && method == "POST")
                return Publish(JObject.Parse(body), request);

            var parts = path.Split('/');
            var timeline = parts.Length >= 3 && parts[1] == "timelines" ? _timelines.SingleOrDefault(t => t.Key == parts[2]) : null;
            if (timeline == null)
                return Status(404);
            var action = method + " " + (parts.Length > 3 ? parts[3] : "");
            switch (action)
            {
                case "GET ":
                    return new Reply { Body = ToResource(timeline, null) };
                case "DELETE ":
                    _timelines.Remove(timeline);
                    return Status(204);
                case "GET changes":
                    return GetChanges(timeline, request.QueryString["afterChangeId"], request.QueryString["maxChangeCount"]);
                case "POST changes":
                    return AddChanges(timeline, JObject.Parse(body));
                default:
                    return Status(405);
            }
        }

        private bool IsSignedIn(string authorization)
        {
            if (_user == null)
                return true;
            if (authorization == null)
                return false;
            if (_authScheme == "ntlm")
                return authorization.StartsWith("NTLM ", StringComparison.OrdinalIgnoreCase);
            return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && _tokens.Contains(authorization.Substring(7).Trim());
        }

        private Reply IssueToken(string body)
        {
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            if (_user == null || _authScheme != "bearer" || form.GetValueOrDefault("grant_type") != "password"
                || form.GetValueOrDefault("username") != _user || form.GetValueOrDefault("password") != _password)
                return Status(400, new JObject { ["error"] = "invalid_grant" });
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return new Reply { Body = new JObject { ["token"] = token } };
        }

        private JObject Home(string accept)
        {
            var links = accept.Contains(".v2+")
                ? new[] { Link("manictime/tagcombinationlist", "/tagcombinationlist") }
                : new[] { Link("manictime/timelines", "/timelines"), Link("manictime/token", "/token") };
            return new JObject { ["links"] = new JArray(links) };
        }

        private JObject Link(string rel, string path) => new JObject { ["rel"] = rel, ["href"] = Url + path };

        private Reply TagCombinationList(string method, string ifNoneMatch, string body)
        {
            if (method == "POST")
            {
                _tagCombinations = JObject.Parse(body).GetValue("tagCombinations", StringComparison.OrdinalIgnoreCase)?.ToObject<string[]>() ?? new string[0];
                _tagCombinationsVersion++;
            }
            var etag = "\"" + _tagCombinationsVersion + "\"";
            if (method == "GET" && ifNoneMatch == etag)
                return new Reply { Status = 304, ETag = etag };
            return new Reply
            {
                ETag = etag,
                Body = new JObject { ["tagCombinations"] = new JArray(_tagCombinations), ["links"] = new JArray(Link("self", "/tagcombinationlist")) }
            };
        }

        private IEnumerable<StoredTimeline> FindTimelines(HttpListenerRequest request)
        {
            var query = request.QueryString;
            return _timelines.Where(t =>
                (query["timelineKey"] == null || t.Key == query["timelineKey"])
                && (query["environmentId"] == null || t.EnvironmentId == query["environmentId"])
                && (query["schemaName"] == null || (string)t.Schema["name"] == query["schemaName"])
                && (!"true".Equals(query["ownedOnly"], StringComparison.OrdinalIgnoreCase) || t.Owner == _user));
        }

        /// <summary>
        /// A null key makes a new timeline homed on this server; an existing key is replaced only
        /// when republishing, else 409.
        /// </summary>
        private Reply Publish(JObject resource, HttpListenerRequest request)
        {
            var key = (string)Get(resource, "timelineKey");
            var existing = _timelines.SingleOrDefault(t => t.Key == key);
            if (existing != null && Get(resource, "republish")?.Value<bool?>() != true)
                return Status(409);
            if (existing != null)
                _timelines.Remove(existing);
            var environmentId = key == null ? EnvironmentId : request.Headers[EnvironmentHeaderPrefix + "EnvironmentId"];
            var timeline = Create(key, (string)Get(resource, "name"), ToCamelCase((JObject)Get(resource, "schema")), environmentId, request.Headers[EnvironmentHeaderPrefix + "DeviceName"]);
            timeline.Owner = _user;
            return Status(201, ToResource(timeline, null));
        }

        private StoredTimeline Create(string key, string name, JObject schema, string environmentId, string deviceName)
        {
            var timeline = new StoredTimeline
            {
                Key = key ?? Guid.NewGuid().ToString(),
                Name = name,
                Schema = schema,
                EnvironmentId = environmentId,
                DeviceName = deviceName,
                CreatedAt = DateTimeOffset.UtcNow
            };
            _timelines.Add(timeline);
            return timeline;
        }

        private Reply GetChanges(StoredTimeline timeline, string afterChangeId, string maxChangeCount)
        {
            var start = 0;
            if (afterChangeId != null && afterChangeId != timeline.LastGarbageCollectedChangeId)
            {
                start = timeline.Changes.FindIndex(c => (string)c["changeId"] == afterChangeId) + 1;
                if (start == 0)
                    return Status(409, new JObject { ["error"] = "Unknown change id: " + afterChangeId });
            }
            var count = maxChangeCount == null ? int.MaxValue : int.Parse(maxChangeCount);
            return new Reply { Body = ToResource(timeline, timeline.Changes.Skip(start).Take(count)) };
        }

        private Reply AddChanges(StoredTimeline timeline, JObject request)
        {
            var expected = (string)Get(request, "expectedLastChangeId");
            if (expected != timeline.LastChangeId)
                return Status(409, new JObject { ["error"] = "Expected last change id is " + timeline.LastChangeId });
            timeline.Changes.AddRange(((JArray)Get(request, "changes") ?? new JArray()).Cast<JObject>().Select(ToCamelCase));
            return new Reply { Body = ToResource(timeline, null) };
        }

        private JObject ToResource(StoredTimeline timeline, IEnumerable<JObject> changes)
        {
            var self = "/timelines/" + Uri.EscapeDataString(timeline.Key);
            return new JObject
            {
                ["timelineKey"] = timeline.Key,
                ["name"] = timeline.Name,
                ["owner"] = timeline.Owner == null ? null : new JObject { ["username"] = timeline.Owner, ["displayName"] = timeline.Owner },
                ["schema"] = timeline.Schema,
                ["homeEnvironment"] = new JObject { ["environmentId"] = timeline.EnvironmentId, ["deviceName"] = timeline.DeviceName },
                ["lastChangeId"] = timeline.LastChangeId,
                ["lastGarbageCollectedChangeId"] = timeline.LastGarbageCollectedChangeId,
                ["updateProtocol"] = "Changes",
                ["createdAt"] = timeline.CreatedAt,
                ["changes"] = changes == null ? null : new JArray(changes),
                ["links"] = new JArray(Link("self", self), Link("manictime/getchanges", self + "/changes"), Link("manictime/addchanges", self + "/changes"))
            };
        }

        private static JToken Get(JObject resource, string name) => resource.GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The client writes property names in Pascal case; the server answers in camel case.
        /// </summary>
        private static JObject ToCamelCase(JObject resource)
        {
            if (resource == null)
                return null;
            return new JObject(resource.Properties().Select(p => new JProperty(
                char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1),
                p.Value is JObject child && p.Name != "OldValues" && p.Name != "NewValues" ? ToCamelCase(child) : p.Value)));
        }

        private class StoredTimeline
        {
            public string Key;
            public string Name;
            public string Owner;
            public JObject Schema;
            public string EnvironmentId;
            public string DeviceName;
            public DateTimeOffset CreatedAt;
            public string LastGarbageCollectedChangeId;
            public readonly List<JObject> Changes = new List<JObject>();
            public string LastChangeId => Changes.Count > 0 ? (string)Changes[Changes.Count - 1]["changeId"] : LastGarbageCollectedChangeId;
        }
    }

    internal static class DictionaryExtensions
    {
        public static string GetValueOrDefault(this Dictionary<string, string> dictionary, string key) =>
            dictionary.TryGetValue(key, out var value) ? value : null;
    }
}
