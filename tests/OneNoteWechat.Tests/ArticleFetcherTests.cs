using OneNoteWechat.Wechat;
using Xunit;

namespace OneNoteWechat.Tests
{
    [Collection(nameof(Env))]
    public class ArticleFetcherTests
    {
        [Fact]
        public void BodyKeepsNestedDivsInlinesImagesAndDropsScriptsAndFrames()
        {
            var article = new ArticleFetcher().Fetch(Env.Url + "/articles/article.html");
            Assert.Equal("示例文章：把公众号文章收进 OneNote", article.Title);
            Assert.Contains("嵌套在两层 div 里的引用", article.BodyHtml);
            Assert.Contains("最后一段，在嵌套的 div 之后。", article.BodyHtml);
            Assert.DoesNotContain("扫码关注", article.BodyHtml);
            Assert.DoesNotContain("<script", article.BodyHtml);
            Assert.DoesNotContain("<iframe", article.BodyHtml);
            Assert.DoesNotContain("data-src", article.BodyHtml);
            Assert.DoesNotContain("image/gif", article.BodyHtml);
            Assert.Contains("src=\"data:image/png;base64,", article.BodyHtml);
            Assert.Contains("src=\"data:image/jpeg;base64,", article.BodyHtml);
            // Exactly two images end up inlined, one PNG and one JPEG, and no data-src attribute
            // or GIF data URI may remain.
            Assert.Equal(2, article.ImageCount);
        }

        [Fact]
        public void TruncatedPageHasNoArticle()
        {
            // A page that is cut short yields null rather than a partial article.
            Assert.Null(new ArticleFetcher().Fetch(Env.Url + "/articles/truncated.html"));
        }
    }
}
