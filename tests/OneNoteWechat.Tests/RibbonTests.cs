/*
 * Checks what Connect hands the host for the ribbon: the custom UI XML, its callback names,
 * labels, screentips and button images. It uses a Connect that is created directly and never
 * connected.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Linq;
using OneNoteHost;
using OneNoteWechat.AddIn;
using Xunit;

namespace OneNoteWechat.Tests
{
    [Collection(nameof(Env))]
    public class RibbonTests
    {
        readonly Connect _connect = new Connect();

        static RibbonControl Control(string id) { return new RibbonControl { Id = id }; }

        [Fact]
        public void CustomUiIsTheEmbeddedTabAndNamesOnlyPublicCallbacks()
        {
            // The namespace is taken from the root element, so the test holds no namespace URI of
            // its own.
            var ui = XElement.Parse(_connect.GetCustomUI("Microsoft.OneNote"));
            var ns = ui.Name.Namespace;
            Assert.Equal(new[] { "btnSync", "btnBind", "btnHelp" },
                ui.Descendants(ns + "tab").Single().Descendants(ns + "button").Select(b => (string)b.Attribute("id")));
            // Gathers every callback name from onLoad, onAction and get* attributes. Because the
            // host resolves callbacks by name, all nine distinct names must be public methods on
            // Connect.
            var callbacks = ui.DescendantsAndSelf().Attributes()
                .Where(a => a.Name.LocalName == "onLoad" || a.Name.LocalName == "onAction" || a.Name.LocalName.StartsWith("get"))
                .Select(a => a.Value).Distinct().ToList();
            Assert.Equal(9, callbacks.Count);
            Assert.All(callbacks, name => Assert.True(typeof(Connect).GetMethod(name)?.IsPublic, name));
        }

        [Fact]
        public void LabelsAndScreentipsAnswerEachButtonAndAnUnknownId()
        {
            // An unknown id gets its own id back as the label and an empty screentip.
            Assert.Equal(new[] { "立即同步", "绑定微信", "使用帮助", "btnOther" },
                new[] { "btnSync", "btnBind", "btnHelp", "btnOther" }.Select(id => _connect.GetLabel(Control(id))));
            Assert.Equal(new[] { "立即拉取微信公众号收集的文章并写入 OneNote", "获取绑定码，绑定微信公众号", "查看使用说明", "" },
                new[] { "btnSync", "btnBind", "btnHelp", "btnOther" }.Select(id => _connect.GetScreentip(Control(id))));
        }

        [Fact]
        public void ImageIsAStreamOverThatButtonsEmbeddedPng()
        {
            foreach (var icon in new[] { "Sync", "Bind", "Help" })
            {
                var expected = new MemoryStream();
                // The expected bytes are read straight from the embedded resource named after the
                // icon.
                typeof(Connect).Assembly.GetManifestResourceStream("OneNoteWechat.Ribbon.Icons." + icon + ".png").CopyTo(expected);
                // GetImage returns a COM IStream, which AddIn.ReadStream reads back into bytes for
                // comparison.
                Assert.Equal(expected.ToArray(), OneNoteHost.AddIn.ReadStream(_connect.GetImage(Control("btn" + icon))));
            }
            // A button with no icon gets null instead of a stream.
            Assert.Null(_connect.GetImage(Control("btnOther")));
        }
    }
}
