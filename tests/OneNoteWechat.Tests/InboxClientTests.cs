/*
 * Tests InboxClient against the server that the shared Env collection provides, covering pairing
 * and binding, ordered pulls with acknowledgement, and how server errors surface as exceptions.
 */
using System;
using System.Linq;
using OneNoteWechat.Inbox;
using Xunit;

namespace OneNoteWechat.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so these share Env's server state
    /// safely with the other Env test classes.
    /// </summary>
    [Collection(nameof(Env))]
    public class InboxClientTests
    {
        readonly InboxClient _inbox = new InboxClient();

        [Fact]
        public void PairingIsBoundByTheFollowersCodeAndUnbindRevokesTheToken()
        {
            var pairing = _inbox.CreatePairing("测试设备");
            // The pairing code is exactly eight digits; the bind dialog test finds the code on
            // screen by the same shape.
            Assert.Matches("^[0-9]{8}$", pairing.Code);
            Assert.False(_inbox.GetStatus(pairing.AccessToken).OfficialAccountBound);
            // The binding happens only when a follower sends the code as text; until then the
            // status reports the token as unbound.
            Env.Follower(new { from = "bind-follower", text = pairing.Code });
            Assert.True(_inbox.GetStatus(pairing.AccessToken).OfficialAccountBound);
            _inbox.Unbind(pairing.AccessToken);
            // After Unbind the token is rejected outright, with UnauthorizedAccessException,
            // rather than reported as unbound.
            Assert.Throws<UnauthorizedAccessException>(() => _inbox.GetStatus(pairing.AccessToken));
        }

        [Fact]
        public void SharedLinksArePulledInOrderUntilAcknowledged()
        {
            var token = Env.Bound("pull-follower").AccessToken;
            var first = Env.Share("pull-follower", "article.html", "第一篇", "摘要");
            var second = Env.Share("pull-follower", "deleted.html", "第二篇");
            var items = _inbox.Pull(token);
            // Pull returns items in the order they were shared, and it keeps returning them until
            // each is acknowledged.
            Assert.Equal(new[] { first, second }, items.Select(i => i.Url));
            Assert.Equal(new[] { "第一篇", "第二篇" }, items.Select(i => i.Title));
            _inbox.Acknowledge(token, items[0].Id);
            Assert.Equal(new[] { items[1].Id }, _inbox.Pull(token).Select(i => i.Id));
        }

        [Fact]
        public void OtherFailuresCarryTheServersErrorText()
        {
            var token = Env.Bound("error-follower").AccessToken;
            var error = Assert.Throws<InvalidOperationException>(() => _inbox.Acknowledge(token, "no-such-item"));
            // A 404 comes back as InvalidOperationException, with the status code and the server's
            // own text joined into the message.
            Assert.Equal("服务请求失败 (404): 没有这个条目: no-such-item", error.Message);
        }
    }
}
