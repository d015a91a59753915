using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using OneNoteWechat.Logging;
using OneNoteWechat.Wechat;

namespace OneNoteWechat.OneNote
{
    /// <summary>
    /// Writes WeChat articles into the local OneNote desktop app via the COM object
    /// model rather than the cloud REST API.
    ///
    /// This needs no app registration, no login gate, and no time-limited token: it is
    /// just the Add-In talking to OneNote on this machine.
    /// </summary>
    public class OneNoteService
    {
        public const string SectionName = "微信收集";

        /// <summary>
        /// The 2013 schema namespace must match the xs2013 argument passed on every hierarchy and
        /// page call.
        /// </summary>
        private static readonly XNamespace One = "http://schemas.microsoft.com/office/onenote/2013/onenote";

        private readonly Interop.IOneNoteApplication _app;
        private readonly System.Threading.CancellationToken _cancellation;

        public OneNoteService(System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            _cancellation = cancellation;
            // Throws before touching COM, so a cancelled session never starts a OneNote call.
            _cancellation.ThrowIfCancellationRequested();
            var connect = OneNoteWechat.AddIn.Connect.Instance;
            var app = connect != null ? connect.OneNoteApp : null;
            if (app == null)
                throw new InvalidOperationException("OneNote 应用对象不可用");
            // Throws when the add-in is not connected, which fails the whole batch for this run.
            _app = (Interop.IOneNoteApplication)app;
        }

        /// <returns>the section's ID (created on first use)</returns>
        public string EnsureSection()
        {
            _cancellation.ThrowIfCancellationRequested();
            _app.GetHierarchy(null, Microsoft.Office.Interop.OneNote.HierarchyScope.hsSections,
                out string xml, Microsoft.Office.Interop.OneNote.XMLSchema.xs2013);
            var doc = XDocument.Parse(xml);

            var existing = doc.Descendants(One + "Section")
                .FirstOrDefault(s => (string)s.Attribute("name") == SectionName
                                     && (string)s.Attribute("isInRecycleBin") != "true");
            if (existing != null)
                return (string)existing.Attribute("ID");

            // A new section is anchored in the first notebook found.
            var notebook = doc.Descendants(One + "Notebook").FirstOrDefault();
            if (notebook == null)
                throw new InvalidOperationException("未找到任何笔记本");

            _cancellation.ThrowIfCancellationRequested();
            // OpenHierarchy with cftSection creates the .one file when missing and returns its ID.
            _app.OpenHierarchy(SectionName + ".one", (string)notebook.Attribute("ID"),
                out string sectionId, Microsoft.Office.Interop.OneNote.CreateFileType.cftSection);
            Logger.Info("已创建分区: " + SectionName);
            return sectionId;
        }

        /// <summary>
        /// Creates a page holding the full article. The whole body goes in as one
        /// HTMLBlock through a single UpdatePageContent so OneNote performs its own
        /// conversion.
        /// </summary>
        public string WriteArticlePage(string sectionId, string title, string sourceUrl, string bodyHtml)
        {
            var fullHtml = new StringBuilder()
                .Append("<html><body>")
                .Append("<p><a href=\"" + WebUtility.HtmlEncode(sourceUrl) + "\">原文链接</a>")
                .Append(" · 采集于 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "</p><hr/>")
                .Append(bodyHtml)
                .Append("</body></html>")
                .ToString();

            return CreatePage(sectionId, title, fullHtml);
        }

        /// <summary>
        /// Graceful degradation: when the body cannot be extracted (captcha wall,
        /// deleted article, rate limit), still keep a titled link card rather than
        /// silently dropping the share.
        /// </summary>
        public string WriteLinkCardPage(string sectionId, string title, string sourceUrl, string summary)
        {
            var fullHtml = "<html><body>"
                + "<p>正文提取失败，已保存原文链接。</p>"
                + (string.IsNullOrEmpty(summary) ? "" : "<p>" + WebUtility.HtmlEncode(summary) + "</p>")
                + "<p><a href=\"" + WebUtility.HtmlEncode(sourceUrl) + "\">打开微信原文</a></p>"
                + "</body></html>";

            return CreatePage(sectionId, title, fullHtml);
        }

        private string CreatePage(string sectionId, string title, string fullHtml)
        {
            _cancellation.ThrowIfCancellationRequested();
            // The blank-with-title style gives a title element; the code still adds one if it is
            // missing.
            _app.CreateNewPage(sectionId, out string pageId, Microsoft.Office.Interop.OneNote.NewPageStyle.npsBlankPageWithTitle);

            _cancellation.ThrowIfCancellationRequested();
            _app.GetPageContent(pageId, out string page, Microsoft.Office.Interop.OneNote.PageInfo.piBasic, Microsoft.Office.Interop.OneNote.XMLSchema.xs2013);
            var doc = XDocument.Parse(page);
            var root = doc.Root;

            var titleEl = root.Element(One + "Title");
            if (titleEl == null)
            {
                titleEl = new XElement(One + "Title");
                root.AddFirst(titleEl);
            }
            // Existing title content is cleared so the page never shows a default title beside the
            // given one.
            titleEl.RemoveNodes();
            // XCData splits any "]]>" across two CDATA sections itself when written.
            titleEl.Add(new XElement(One + "OE",
                new XElement(One + "T", new XCData(title ?? "微信文章"))));

            root.Add(new XElement(One + "Outline",
                new XElement(One + "OEChildren",
                    new XElement(One + "HTMLBlock",
                        new XElement(One + "Data", new XCData(fullHtml))))));

            _cancellation.ThrowIfCancellationRequested();
            // DateTime.MinValue skips the last-modified conflict check, so this write always
            // replaces the page.
            _app.UpdatePageContent(doc.ToString(), DateTime.MinValue, Microsoft.Office.Interop.OneNote.XMLSchema.xs2013, false);
            return pageId;
        }

        public void NavigateTo(string objectId)
        {
            _cancellation.ThrowIfCancellationRequested();
            try
            {
                _app.NavigateTo(objectId, null, false);
            }
            catch (Exception ex)
            {
                Logger.Warn("NavigateTo failed: " + ex.Message);
            }
        }
    }
}
