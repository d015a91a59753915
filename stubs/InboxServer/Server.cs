// Stand-in for the inbox service and for WeChat's side of its official account, in memory: the
// calls that InboxClient makes, one endpoint for a follower's message to the official account,
// and the files of articles/ at /articles/ in place of the article host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace InboxServer
{
    public class Server
    {
        class Device
        {
            public string Id, Token, Code, Follower;
            public DateTime CodeExpires;
            public bool Revoked;
        }

        class Failure : Exception
        {
            public readonly int Status;
            public Failure(int status, string message) : base(message) { Status = status; }
        }

        static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly object _gate = new object();
        readonly Random _random = new Random();
        readonly List<Device> _devices = new List<Device>();
        readonly List<KeyValuePair<Device, Dictionary<string, object>>> _inbox =
            new List<KeyValuePair<Device, Dictionary<string, object>>>();
        readonly string _articles;
        HttpListener _listener;
        long _sequence;

        public Server(string articles) { _articles = articles; }

        public static void Main(string[] args)
        {
            new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "articles")).Start(int.Parse(args[0]));
            Console.WriteLine("Inbox stand-in listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { _listener.Close(); }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            byte[] body;
            string type = "application/json; charset=utf-8";
            try
            {
                var path = request.Url.AbsolutePath;
                if (request.HttpMethod == "GET" && path.StartsWith("/articles/"))
                {
                    var file = Path.Combine(_articles, Path.GetFileName(path));
                    if (!File.Exists(file)) throw new Failure(404, "没有这个文件");
                    body = File.ReadAllBytes(file);
                    type = path.EndsWith(".png") ? "image/png" : path.EndsWith(".jpg") ? "image/jpeg" : "text/html; charset=utf-8";
                    // Image links in the sample pages name this host, whatever its port.
                    if (type.StartsWith("text/html"))
                        body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("{{origin}}", "http://" + request.Url.Authority));
                }
                else
                {
                    object result;
                    lock (_gate) result = Route(request.HttpMethod, path, request);
                    body = Encoding.UTF8.GetBytes(Json.Serialize(result));
                }
            }
            catch (Exception ex)
            {
                status = ex is Failure ? ((Failure)ex).Status : 500;
                body = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }));
            }
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch { }
        }

        object Route(string method, string path, HttpListenerRequest request)
        {
            if (method == "POST" && path == "/v1/pairings")
            {
                var deviceName = Field(ReadJson(request), "deviceName");
                if (string.IsNullOrEmpty(deviceName)) throw new Failure(400, "deviceName 不能为空");
                string code;
                do code = _random.Next(0, 100000000).ToString("D8");
                while (_devices.Any(d => d.Code == code));
                var device = new Device
                {
                    Id = Guid.NewGuid().ToString("N"), Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
                    Code = code, CodeExpires = DateTime.UtcNow + CodeLifetime
                };
                _devices.Add(device);
                return new Dictionary<string, object>
                {
                    { "deviceId", device.Id }, { "code", code }, { "accessToken", device.Token },
                    { "expiresAt", device.CodeExpires.ToString("o") }
                };
            }
            if (method == "POST" && path == "/wechat/message")
                return FollowerMessage(ReadJson(request));

            var header = request.Headers["Authorization"] ?? "";
            var self = _devices.FirstOrDefault(d => !d.Revoked && header == "Bearer " + d.Token);
            if (self == null) throw new Failure(401, "设备令牌无效或已解绑");
            var mine = _inbox.Where(e => e.Key == self).Select(e => e.Value);

            if (method == "GET" && path == "/v1/status")
                return new Dictionary<string, object>
                {
                    { "bound", true }, { "officialAccountBound", self.Follower != null }, { "pendingCount", mine.Count() }
                };
            if (method == "GET" && path == "/v1/inbox")
            {
                long cursor;
                int limit;
                if (!long.TryParse(request.QueryString["cursor"] ?? "0", out cursor)
                    || !int.TryParse(request.QueryString["limit"] ?? "20", out limit) || limit < 1)
                    throw new Failure(400, "cursor 或 limit 无效");
                return new Dictionary<string, object>
                {
                    { "items", mine.Where(i => (long)i["sequence"] > cursor).Take(limit).ToList() }
                };
            }
            var ack = Regex.Match(path, "^/v1/inbox/([^/]+)/ack$");
            if (method == "POST" && ack.Success)
            {
                var id = Uri.UnescapeDataString(ack.Groups[1].Value);
                if (_inbox.RemoveAll(e => e.Key == self && (string)e.Value["id"] == id) == 0)
                    throw new Failure(404, "没有这个条目: " + id);
                return new Dictionary<string, object>();
            }
            if (method == "DELETE" && path == "/v1/binding")
            {
                self.Revoked = true;
                return new Dictionary<string, object>();
            }
            throw new Failure(404, "没有这个接口: " + method + " " + path);
        }

        /// <summary>
        /// A follower's message to the official account: a text holding a pairing code binds that
        /// device to the follower; a shared link is queued for every device bound to the follower.
        /// </summary>
        object FollowerMessage(Dictionary<string, object> message)
        {
            var from = Field(message, "from");
            var url = Field(message, "url");
            if (string.IsNullOrEmpty(from)) throw new Failure(400, "from 不能为空");
            if (!string.IsNullOrEmpty(url))
            {
                var devices = _devices.Where(d => !d.Revoked && d.Follower == from).ToList();
                if (devices.Count == 0) throw new Failure(400, "请先把插件中的绑定码发送给公众号");
                foreach (var device in devices)
                {
                    var sequence = ++_sequence;
                    _inbox.Add(new KeyValuePair<Device, Dictionary<string, object>>(device, new Dictionary<string, object>
                    {
                        { "sequence", sequence }, { "id", "item-" + sequence }, { "source", "wechat" }, { "kind", "link" },
                        { "title", Field(message, "title") }, { "description", Field(message, "description") },
                        { "url", url }, { "content", null }, { "receivedAt", DateTime.UtcNow.ToString("o") }
                    }));
                }
                return new Dictionary<string, object> { { "reply", "已收到，将同步到 OneNote" }, { "queued", devices.Count } };
            }
            var code = Regex.Match(Field(message, "text") ?? "", @"\d{8}").Value;
            var pairing = _devices.FirstOrDefault(d => code != "" && d.Code == code && d.Follower == null
                                                      && !d.Revoked && DateTime.UtcNow < d.CodeExpires);
            if (pairing == null) throw new Failure(400, "绑定码无效或已过期");
            pairing.Follower = from;
            return new Dictionary<string, object> { { "reply", "绑定成功" } };
        }

        static Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            }
            catch (ArgumentException) { throw new Failure(400, "请求体不是 JSON 对象"); }
            catch (InvalidOperationException) { throw new Failure(400, "请求体不是 JSON 对象"); }
        }

        static string Field(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) ? value as string : null;
        }
    }
}
