/*
 * Runs the ribbon's jobs against the add-in held by the Host fixture. Each test saves or clears
 * credentials in CredentialStore, shares links through Env, clicks ribbon buttons or lets the
 * timer act, and then inspects the pages the host holds. CredentialStore and the host's page list
 * persist across tests, so each test clears credentials or counts existing pages before acting.
 * The shutdown test stops the add-in's sync and UI thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using OneNoteHost;
using OneNoteWechat.AddIn;
using OneNoteWechat.Inbox;
using OneNoteWechat.UI;
using Xunit;

namespace OneNoteWechat.Tests
{
    /// <summary>The ribbon's jobs, with the add-in connected as the OneNote stand-in connects it.</summary>
    [Collection(nameof(Env))]
    [TestCaseOrderer("OneNoteWechat.Tests.JobOrder", "OneNoteWechat.Tests")]
    public class JobTests : IClassFixture<Host>
    {
        /// <summary>
        /// One Host is shared by every test in the class, so pages pile up and tests must only look
        /// at pages added after their own start.
        /// </summary>
        readonly Host _host;

        public JobTests(Host host) { _host = host; }

        static string Title(XElement page) { return page.Element(Notebook.One + "Title").Value; }

        /// <summary>
        /// The page must have exactly one Data element, or Single throws. Entities are decoded so
        /// assertions can match raw markup such as anchor tags.
        /// </summary>
        static string Html(XElement page) { return WebUtility.HtmlDecode(page.Descendants(Notebook.One + "Data").Single().Value); }

        /// <summary>
        /// Binds a fresh follower and stores its device id and token where the add-in reads them,
        /// so the next sync pulls that follower's items.
        /// </summary>
        static PairingInfo SavedCredentials(string follower)
        {
            var pairing = Env.Bound(follower);
            CredentialStore.Save(pairing.DeviceId, pairing.AccessToken);
            return pairing;
        }

        /// <summary>立即同步, once its summary box is answered: the pages it wrote.</summary>
        XElement[] SyncNow()
        {
            // New pages are assumed to be appended, so skipping the earlier count leaves exactly
            // the pages this sync wrote.
            var before = _host.Pages().Count;
            _host.Click("btnSync", "OnSync");
            // The sync ends by showing a message box titled 微信收集. The box is answered here so the
            // sync can finish before the pages are read.
            Env.Answer("微信收集");
            return _host.Pages().Skip(before).ToArray();
        }

        [Fact]
        public void SharedLinkBecomesAPageWithNoClick()
        {
            var token = SavedCredentials("timer-follower").AccessToken;
            Env.Share("timer-follower", "deleted.html", "无需点击");
            // No button is clicked: the add-in's own timed sync must pull the share, and Env.Wait
            // polls until the page appears.
            Assert.Equal("无需点击", Title(Env.Wait(() => _host.Pages().SingleOrDefault())));
            // A pending count of zero shows that the item was acknowledged after its page was
            // written.
            Env.Wait(() => new InboxClient().GetStatus(token).PendingCount == 0);
        }

        [Fact]
        public void SyncNowWritesArticlesAndLinkCardsAndAcknowledgesThem()
        {
            var token = SavedCredentials("sync-follower").AccessToken;
            var article = Env.Share("sync-follower", "article.html", "分享时的标题");
            var deleted = Env.Share("sync-follower", "deleted.html", "已删除的文章", "被删除文章的摘要");
            var pages = SyncNow();
            // The article page takes the title from the fetched article rather than the share-time
            // title. The deleted article falls back to the title it was shared with.
            Assert.Equal(new[] { "示例文章：把公众号文章收进 OneNote", "已删除的文章" }, pages.Select(Title));
            Assert.Contains("<a href=\"" + article + "\">原文链接</a>", Html(pages[0]));
            Assert.Contains("嵌套在两层 div 里的引用", Html(pages[0]));
            // Images are inlined as data URIs, and both PNG and JPEG sources must survive.
            Assert.Contains("src=\"data:image/png;base64,", Html(pages[0]));
            Assert.Contains("src=\"data:image/jpeg;base64,", Html(pages[0]));
            // A page whose body could not be extracted becomes a link card: a failure note, the
            // shared summary and a link to the original.
            Assert.Contains("正文提取失败", Html(pages[1]));
            Assert.Contains("<p>被删除文章的摘要</p>", Html(pages[1]));
            Assert.Contains("<a href=\"" + deleted + "\">打开微信原文</a>", Html(pages[1]));
            Assert.Equal(0, new InboxClient().GetStatus(token).PendingCount);
            // After the sync, the selection moves to the last page written.
            Env.Wait(() => _host.Selected() == (string)pages[1].Attribute("ID"));
        }

        [Fact]
        public void BindShowsTheCodeSavesTheBindingSyncsAndUnbindRevokesIt()
        {
            // Cleared so that the dialog opens in its unbound state.
            CredentialStore.Clear();
            var before = _host.Pages().Count;
            _host.Click("btnBind", "OnBind");
            var dialog = (BindDialog)Env.Window(f => f is BindDialog);
            // Polls on the UI thread for a visible, enabled button with the given text, since the
            // dialog's buttons change as it moves between states.
            Func<string, Button> button = text => Env.Wait(() => UiThread.Send(() =>
                dialog.Controls.OfType<Button>().FirstOrDefault(c => c.Visible && c.Enabled && c.Text == text)));
            // Returns the first label that holds an eight-digit code, or null while no code is
            // shown.
            Func<string> shownCode = () => UiThread.Send(() => dialog.Controls.OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.Length == 8 && t.All(char.IsDigit)));
            var fetch = button("获取绑定码");
            UiThread.Send(() => { fetch.PerformClick(); return true; });
            Env.Wait(shownCode);
            // Ten minutes of polls pass unanswered: the code expires and a new one can be asked for.
            UiThread.Send(() => { typeof(BindDialog).GetField("_pollCount", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, 200); return true; });
            fetch = button("获取绑定码");
            // The expired code must be gone from the dialog before a new one is requested.
            Assert.Null(shownCode());
            UiThread.Send(() => { fetch.PerformClick(); return true; });
            var code = Env.Wait(shownCode);
            Assert.Equal(HttpStatusCode.OK, Env.Follower(new { from = "dialog-follower", text = code }));
            Env.Share("dialog-follower", "deleted.html", "绑定后分享");
            // Binding starts a sync, whose summary box has to be answered before its page is
            // written.
            Env.Answer("微信收集");
            var token = CredentialStore.LoadToken();
            Assert.True(new InboxClient().GetStatus(token).OfficialAccountBound);
            Assert.Equal("绑定后分享", Title(Env.Wait(() => _host.Pages().Skip(before).SingleOrDefault())));

            var unbind = button("解除绑定");
            // Post, not Send: the click opens a confirmation box that blocks the UI thread until
            // it is answered on the next line.
            UiThread.Post(() => unbind.PerformClick());
            Env.Answer("微信收集", DialogResult.Yes);
            // The credentials are cleared asynchronously after the confirmation, so the test waits
            // for them to go.
            Env.Wait(() => CredentialStore.LoadToken() == null);
            Assert.Throws<UnauthorizedAccessException>(() => new InboxClient().GetStatus(token));
            // The dialog is closed so that no window stays open on the UI thread for later tests.
            UiThread.Send(() => { dialog.Close(); return true; });
        }

        [Fact]
        public void SyncPullsNothingUnboundDropsARevokedTokenKeepsALinkCardForAnUnfetchablePageAndGetsPastAFullBatchThatFails()
        {
            CredentialStore.Clear();
            var unbound = Env.Bound("unbound-follower").AccessToken;
            Env.Share("unbound-follower", "article.html", "未绑定");
            // With no saved credentials the sync writes nothing, and the follower's item stays
            // pending on the server.
            Assert.Empty(SyncNow());
            Assert.Equal(1, new InboxClient().GetStatus(unbound).PendingCount);

            new InboxClient().Unbind(SavedCredentials("revoked-follower").AccessToken);
            Assert.Empty(SyncNow());
            // A sync that meets a revoked token clears the stored credentials.
            Assert.Null(CredentialStore.LoadToken());

            var token = SavedCredentials("missing-follower").AccessToken;
            var missing = Env.Share("missing-follower", "missing.html", "打不开的文章", "摘要");
            // A page that cannot be fetched still yields exactly one link-card page, and its item
            // is acknowledged.
            var page = SyncNow().Single();
            Assert.Equal("打不开的文章", Title(page));
            Assert.Contains("<a href=\"" + missing + "\">打开微信原文</a>", Html(page));
            Assert.Equal(0, new InboxClient().GetStatus(token).PendingCount);

            // A title that XML can't hold fails its page each time; the item after twenty of them is still written.
            SavedCredentials("failing-follower");
            // U+0001 is not allowed in XML 1.0, so each of these titles makes its page write fail.
            for (var i = 0; i < 20; i++) Env.Share("failing-follower", "deleted.html", "标题\u0001" + i);
            Env.Share("failing-follower", "deleted.html", "第二十一篇");
            // Exactly one of the written pages carries the twenty-first title.
            Assert.Single(SyncNow(), p => Title(p) == "第二十一篇");
        }

        [Fact]
        public void ShutdownStopsTheSyncAndTheUiThread()
        {
            // OnBeginShutdown takes its custom array by reference, so an empty one is passed.
            Array custom = new object[0];
            _host.AddIn.OnBeginShutdown(ref custom);
            // The UI thread gets up to ten seconds to end, and Connect.Instance must be cleared.
            Assert.True(UiThread.LastShutdown.Wait(10000));
            Assert.Null(Connect.Instance);
            // A sync that still ran would meet the revoked token and clear the credentials.
            new InboxClient().Unbind(SavedCredentials("shutdown-follower").AccessToken);
            _host.Click("btnSync", "OnSync");
            // Two seconds gives any sync that survived shutdown time to reach the server and clear
            // the credentials.
            Thread.Sleep(2000);
            Assert.NotNull(CredentialStore.LoadToken());
        }
    }
}
