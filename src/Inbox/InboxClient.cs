/*
 * Blocking HTTP client for the inbox service, covering pairing, status, pulling items,
 * acknowledging items and unbinding. Each call waits synchronously on a single shared HttpClient,
 * which has a 15-second timeout and gzip/deflate decompression. Authenticated calls send the token
 * as a Bearer header. Every non-2xx response handled by EnsureSuccess becomes either
 * UnauthorizedAccessException (for 401) or InvalidOperationException, carrying the server's
 * "error" text when the body has one. Responses are parsed into loose dictionaries and read
 * through Str, Bool and Long, which return null, false or 0 for absent or mistyped fields instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OneNoteWechat.Inbox
{
    /// <summary>
    /// Holds the pairing response fields as raw strings. ExpiresAt is kept as text and is not
    /// parsed.
    /// </summary>
    public class PairingInfo
    {
        public string DeviceId;

        public string Code;

        public string AccessToken;

        public string ExpiresAt;
    }

    /// <summary>
    /// One pulled share. Sequence feeds the pull cursor, and Id is what Acknowledge sends back.
    /// </summary>
    public class InboxItem
    {
        /// <summary>
        /// Zero when the field is absent or cannot be converted to a number.
        /// </summary>
        public long Sequence;

        public string Id;

        public string Source;

        public string Kind;

        public string Title;

        public string Description;

        public string Url;

        public string Content;

        public string ReceivedAt;
    }

    /// <summary>
    /// A missing flag reads as false, and a missing count reads as 0.
    /// </summary>
    public class InboxStatus
    {
        public bool Bound;

        public bool OfficialAccountBound;

        public long PendingCount;
    }

    /// <summary>
    /// Client for the WeChat share inbox.
    ///
    /// Pull-not-push is deliberate: the desktop going offline must never lose a share.
    /// Items sit in the server inbox until /inbox/ack, so the worst case on reconnect is
    /// a re-sync, never a gap.
    /// </summary>
    public class InboxClient
    {
        /// <summary>
        /// Read once when the type initializes, so changing the environment variable later has no
        /// effect on a running process.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("ONENOTEWECHAT_INBOX_URL") ?? "https://inbox.example";

        private static HttpClient CreateHttp()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            // The 15-second timeout covers every request made through this client, including acks.
            var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("User-Agent", "OneNoteWechat/1.0");
            return http;
        }

        /// <summary>
        /// Shared by all instances. InboxClient instances hold no state of their own.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>Starts a device pairing with the inbox service.</summary>
        public PairingInfo CreatePairing(string deviceName)
        {
            var body = Json.Serialize(new Dictionary<string, object>
            {
                { "deviceName", deviceName }
            });
            // Sends no Authorization header and takes no cancellation token. Because it uses
            // .Result, transport failures surface wrapped in AggregateException.
            var response = Http.PostAsync(BaseUrl + "/v1/pairings",
                new StringContent(body, Encoding.UTF8, "application/json")).Result;
            var content = response.Content.ReadAsStringAsync().Result;
            // Runs before parsing, so an error body is never read as pairing data.
            EnsureSuccess(response, content);

            var map = Json.Deserialize<Dictionary<string, object>>(content);
            return new PairingInfo
            {
                DeviceId = Str(map, "deviceId"),
                Code = Str(map, "code"),
                AccessToken = Str(map, "accessToken"),
                ExpiresAt = Str(map, "expiresAt")
            };
        }

        public InboxStatus GetStatus(string accessToken)
        {
            // Get has already thrown for any non-success status, so only success bodies reach the
            // parser.
            var response = Get(accessToken, "/v1/status");
            var map = Json.Deserialize<Dictionary<string, object>>(response);
            return new InboxStatus
            {
                Bound = Bool(map, "bound"),
                OfficialAccountBound = Bool(map, "officialAccountBound"),
                PendingCount = Long(map, "pendingCount")
            };
        }

        /// <summary>
        /// Example: with cursor=0 and limit=20, this requests /v1/inbox?cursor=0&amp;limit=20. A
        /// response with no "items" key, or with "items" not being an array, yields an empty list.
        /// Array entries that are not objects are skipped.
        /// </summary>
        public List<InboxItem> Pull(string accessToken, int limit = 20, CancellationToken cancellation = default(CancellationToken), long cursor = 0)
        {
            // Items with a sequence above the cursor; acked items also leave the inbox.
            var body = Get(accessToken, "/v1/inbox?cursor=" + cursor + "&limit=" + limit, cancellation);
            var root = Json.Deserialize<Dictionary<string, object>>(body);
            var list = new List<InboxItem>();
            object items;
            if (!root.TryGetValue("items", out items))
                return list;
            // When the target type is object, JavaScriptSerializer materializes JSON arrays as
            // ArrayList, which is the shape checked here.
            var arr = items as System.Collections.ArrayList;
            if (arr == null)
                return list;
            foreach (var o in arr)
            {
                var d = o as Dictionary<string, object>;
                if (d == null)
                    continue;
                list.Add(new InboxItem
                {
                    Sequence = Long(d, "sequence"),
                    Id = Str(d, "id"),
                    Source = Str(d, "source"),
                    Kind = Str(d, "kind"),
                    Title = Str(d, "title"),
                    Description = Str(d, "description"),
                    Url = Str(d, "url"),
                    Content = Str(d, "content"),
                    ReceivedAt = Str(d, "receivedAt")
                });
            }
            return list;
        }

        /// <summary>Marks an item as saved so the server can clear its copy.</summary>
        public void Acknowledge(string accessToken, string itemId, CancellationToken cancellation = default(CancellationToken))
        {
            // The id is escaped so it stays a single path segment; for example, "a/b" becomes
            // "a%2Fb".
            var request = new HttpRequestMessage(HttpMethod.Post,
                BaseUrl + "/v1/inbox/" + Uri.EscapeDataString(itemId) + "/ack");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // GetAwaiter().GetResult() rethrows the original exception, such as a cancellation,
            // rather than an AggregateException.
            var response = Http.SendAsync(request, cancellation).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().Result;
            EnsureSuccess(response, body);
        }

        /// <summary>Revokes the device token server-side before it is dropped locally.</summary>
        public void Unbind(string accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/v1/binding");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            var response = Http.SendAsync(request).Result;
            // A 401 returns quietly so the caller can still wipe local credentials. Any other
            // failure throws.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return; // already revoked or unknown to the server; local wipe is enough
            }
            var body = response.Content.ReadAsStringAsync().Result;
            EnsureSuccess(response, body);
        }

        /// <summary>
        /// Shared authenticated GET. It returns the raw body only after the status check passes.
        /// </summary>
        private string Get(string accessToken, string path, CancellationToken cancellation = default(CancellationToken))
        {
            var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            var response = Http.SendAsync(request, cancellation).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().Result;
            EnsureSuccess(response, body);
            return body;
        }

        /// <summary>
        /// Example: a 500 with body {"error":"x"} throws InvalidOperationException ending in
        /// "(500): x". If "error" is missing or is not a string, the whole body text is used
        /// instead.
        /// </summary>
        private static void EnsureSuccess(HttpResponseMessage resp, string body)
        {
            if (resp.IsSuccessStatusCode)
                return;
            string err = null;
            try
            {
                var obj = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(body);
                object e;
                if (obj != null && obj.TryGetValue("error", out e)) err = e as string;
            }
            catch { /* non-JSON error body */ }

            // SyncService catches this exception type to clear the stored credentials.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException(err ?? "设备令牌无效或已解绑");
            throw new InvalidOperationException("服务请求失败 (" + (int)resp.StatusCode + "): " + (err ?? body));
        }

        /// <summary>
        /// Non-string values are converted with ToString; for example, the JSON number 42 becomes
        /// "42".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            // Only a real JSON true counts. The string "true" reads as false.
            return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        private static long Long(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null)
                return 0;
            // Convert accepts the int, long or decimal the serializer produces, and numeric
            // strings such as "12". Decimals round, so 3.7 becomes 4. Overflow or a non-numeric
            // value falls back to 0.
            try { return Convert.ToInt64(v); }
            catch { return 0; }
        }
    }
}
