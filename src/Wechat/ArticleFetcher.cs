using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace OneNoteWechat.Wechat
{
    public class Article
    {
        public string Title;
        public string BodyHtml;
        public int ImageCount;
    }

    /// <summary>
    /// Downloads a shared mp.weixin.qq.com article and extracts its readable body.
    ///
    /// mmbiz.qpic.cn rejects both a non-WeChat Referer and a blank one, so images
    /// are downloaded by this client and inlined as base64 data URIs.
    ///
    /// Inlining also removes the expiring signed image URLs, so a synced page keeps
    /// its images instead of slowly turning into broken links.
    /// </summary>
    public class ArticleFetcher
    {
        /// <summary>
        /// One client shared by every fetch; the 20-second timeout covers the page and each image
        /// download separately.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        private static HttpClient CreateHttp()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.Add("User-Agent",
                "Mozilla/5.0 (Linux; Android 13; Pixel 7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Mobile Safari/537.36");
            // A WeChat Referer is sent on every request, images included, since a missing or
            // foreign one is rejected.
            http.DefaultRequestHeaders.Referrer = new Uri("https://mp.weixin.qq.com/");
            return http;
        }

        /// <summary>
        /// Fetches an article and inlines its images; returns null when the page
        /// holds no article body.
        /// </summary>
        public Article Fetch(string url, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            string html;
            using (var response = Http.GetAsync(url, cancellation).GetAwaiter().GetResult())
            {
                // HTTP errors throw so the caller degrades this item to a link card.
                response.EnsureSuccessStatusCode();
                html = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            cancellation.ThrowIfCancellationRequested();

            var body = ExtractWechatBody(html);
            if (body == null)
                return null; // not a normal article page (验证码, 频繁访问, 已删除) — caller degrades

            body = CleanHtml(body);
            body = InlineImages(body, out int count, cancellation);

            return new Article { Title = ExtractTitle(html), BodyHtml = body, ImageCount = count };
        }

        /// <summary>Reads only the page title.</summary>
        public string FetchTitle(string url)
        {
            try
            {
                var html = Http.GetStringAsync(url).Result;
                return ExtractTitle(html);
            }
            catch
            {
                return null;
            }
        }

        private static string ExtractTitle(string html)
        {
            // og:title is preferred; <title> is the fallback, and a blank result becomes the
            // default title.
            var m = Regex.Match(html, @"<meta\s+property=""og:title""\s+content=""([^""]*)""", RegexOptions.IgnoreCase);
            if (!m.Success)
                m = Regex.Match(html, @"<title>([^<]*)</title>", RegexOptions.IgnoreCase);
            var title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "微信文章";
            return string.IsNullOrWhiteSpace(title) ? "微信文章" : title;
        }

        /// <summary>
        /// Pulls the inner HTML of #js_content by balancing div tags — the article
        /// body routinely contains nested divs, so a non-greedy regex stops far too early.
        /// </summary>
        private static string ExtractWechatBody(string html)
        {
            // js_content is tried first; the rich_media_content class is the fallback anchor.
            var start = Regex.Match(html, @"<div[^>]*id=""js_content""[^>]*>", RegexOptions.IgnoreCase);
            if (!start.Success)
                start = Regex.Match(html, @"<div[^>]*class=""[^""]*rich_media_content[^""]*""[^>]*>", RegexOptions.IgnoreCase);
            if (!start.Success)
                return null;

            var contentStart = start.Index + start.Length;
            var depth = 1;
            var pos = contentStart;
            var tag = new Regex(@"<(/?)div\b[^>]*?>", RegexOptions.IgnoreCase);

            // Counts opening and closing div tags from just after the anchor; the closing tag that
            // returns depth to 0 ends the body.
            while (depth > 0)
            {
                var m = tag.Match(html, pos);
                // Returns null for a truncated page, so the item degrades instead of writing half
                // an article.
                if (!m.Success)
                    return null; // unbalanced
                depth += (m.Groups[1].Value == "/") ? -1 : 1;
                pos = m.Index + m.Length;
                if (depth == 0)
                    return html.Substring(contentStart, m.Index - contentStart);
            }
            return null;
        }

        private static string CleanHtml(string body)
        {
            // Strip scripts and embedded iframes (video/QQ音乐 players) — OneNote
            // cannot host them.
            body = Regex.Replace(body, @"<script[\s\S]*?</script>", "", RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<iframe[\s\S]*?</iframe>", "", RegexOptions.IgnoreCase);

            // WeChat lazy-loads images: the real URL sits in data-src with a 1px
            // placeholder in src. Promote data-src so OneNote gets real pixels.
            body = Regex.Replace(body, @"<img([^>]*?)\bsrc=""[^""]*""([^>]*?)\bdata-src=",
                "<img$1$2 src=", RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<img([^>]*?)\bdata-src=", "<img$1 src=", RegexOptions.IgnoreCase);

            // Drop inline styles that hide/animate content before fade-in.
            body = body.Replace("visibility: hidden;", "").Replace("opacity: 0;", "");
            return body;
        }

        private static string InlineImages(string body, out int count, System.Threading.CancellationToken cancellation)
        {
            // Only http(s) sources are downloaded; any other src is left unchanged.
            int inserted = 0;
            // Each matching img is downloaded in turn, serially, inside the regex evaluator.
            var result = Regex.Replace(body, @"(<img[^>]*?\bsrc="")(http[^""]+)("")", m =>
            {
                cancellation.ThrowIfCancellationRequested();
                var src = WebUtility.HtmlDecode(m.Groups[2].Value);
                try
                {
                    byte[] bytes;
                    using (var response = Http.GetAsync(src, cancellation).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();
                        bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                    cancellation.ThrowIfCancellationRequested();

                    // Images over 4 MiB stay as URLs; base64 would make them about a third larger
                    // again.
                    if (bytes.Length > 4 * 1024 * 1024)
                        return m.Value; // oversized — keep the URL rather than bloat the page

                    var mime = GuessMime(src, bytes);
                    inserted++;
                    return m.Groups[1].Value + "data:" + mime + ";base64," +
                           Convert.ToBase64String(bytes) + m.Groups[3].Value;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    return m.Value; // leave the original URL if this one image fails
                }
            }, RegexOptions.IgnoreCase);

            count = inserted;
            return result;
        }

        private static string GuessMime(string url, byte[] bytes)
        {
            // Magic bytes win over the URL's wx_fmt hint, because the served format can differ
            // from what the URL claims.
            if (bytes.Length > 3)
            {
                if (bytes[0] == 0xFF && bytes[1] == 0xD8) return "image/jpeg";
                if (bytes[0] == 0x89 && bytes[1] == 0x50) return "image/png";
                if (bytes[0] == 0x47 && bytes[1] == 0x49) return "image/gif";
                if (bytes.Length > 11 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
                    return "image/webp";
            }
            var fmt = Regex.Match(url, @"wx_fmt=(\w+)");
            // With no recognised signature and no wx_fmt, the type defaults to JPEG; "jpg" is
            // normalised to "jpeg".
            return fmt.Success ? "image/" + (fmt.Groups[1].Value == "jpg" ? "jpeg" : fmt.Groups[1].Value) : "image/jpeg";
        }
    }
}
