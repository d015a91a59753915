using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using OneNoteHost;
using OneNoteWechat.Inbox;
using OneNoteWechat.UI;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace OneNoteWechat.Tests
{
    [CollectionDefinition(nameof(Env))]
    public class EnvCollection : ICollectionFixture<Env> { }

    /// <summary>
    /// The inbox stand-in on a loopback port, and the add-in's AppData (credentials, logs) in a
    /// folder of its own that is removed afterwards.
    /// </summary>
    public sealed class Env : IDisposable
    {
        static readonly string Config = Path.Combine(Path.GetTempPath(), "onenotewechat-tests-" + Guid.NewGuid().ToString("N"));
        static readonly HttpClient Http = new HttpClient();
        public static string Url;
        readonly InboxServer.Server _inbox = new InboxServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "articles"));

        public Env()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("ONENOTEWECHAT_INBOX_URL", Url);
            _inbox.Start(port);
        }

        public void Dispose()
        {
            _inbox.Stop();
            try { Directory.Delete(Config, true); } catch (IOException) { }
        }

        /// <summary>What a follower sends to the official account; returns the status code.</summary>
        public static HttpStatusCode Follower(object message)
        {
            var body = new StringContent(new JavaScriptSerializer().Serialize(message), Encoding.UTF8, "application/json");
            return Http.PostAsync(Url + "/wechat/message", body).Result.StatusCode;
        }

        /// <summary>A pairing whose code the follower has sent.</summary>
        public static PairingInfo Bound(string follower)
        {
            var pairing = new InboxClient().CreatePairing("测试设备");
            Assert.Equal(HttpStatusCode.OK, Follower(new { from = follower, text = "绑定码 " + pairing.Code }));
            return pairing;
        }

        public static string Share(string follower, string file, string title, string description = null)
        {
            var url = Url + "/articles/" + file;
            Assert.Equal(HttpStatusCode.OK, Follower(new { from = follower, url, title, description }));
            return url;
        }

        public static T Wait<T>(Func<T> probe, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            for (;;)
            {
                var value = probe();
                if (!EqualityComparer<T>.Default.Equals(value, default(T))) return value;
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>A window that the add-in shows on its UI thread.</summary>
        public static Form Window(Func<Form, bool> match)
        {
            return Wait(() => UiThread.Send(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f))));
        }

        /// <summary>Answers the add-in's message box with that caption and waits until it is gone.</summary>
        public static void Answer(string caption, DialogResult result = DialogResult.OK)
        {
            var box = Window(f => f.Text == caption && f.Modal);
            UiThread.Send(() => box.DialogResult = result);
            Wait(() => !UiThread.Send(() => box.Visible));
        }
    }

    /// <summary>
    /// The add-in as the OneNote stand-in loads and connects it, over the stand-in's notebook. Mono
    /// binds every WindowsFormsSynchronizationContext to the first thread that made one, so a
    /// process has one add-in UI thread that works: the jobs share one connection.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly Notebook Notebook = new Notebook("测试笔记本");
        public readonly IDTExtensibility2 AddIn;

        public Host() { AddIn = OneNoteHost.AddIn.Connect(Notebook); }

        public void Click(string button, string onAction) { OneNoteHost.AddIn.Call(AddIn, onAction, button); }

        /// <summary>The pages of the 微信收集 section, or none while it does not exist.</summary>
        public List<XElement> Pages()
        {
            string selected;
            return Notebook.Snapshot(out selected).Elements().Where(s => (string)s.Attribute("name") == "微信收集")
                .SelectMany(s => s.Elements()).ToList();
        }

        public string Selected()
        {
            string selected;
            Notebook.Snapshot(out selected);
            return selected;
        }

        public void Dispose()
        {
            OneNoteHost.AddIn.Disconnect(AddIn);
            Assert.True(UiThread.LastShutdown.Wait(10000));
            CredentialStore.Clear();
        }
    }

    /// <summary>The timer's first tick, 5 s after connecting, goes to the automatic sync; shutdown comes last.</summary>
    public class JobOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name == nameof(JobTests.SharedLinkBecomesAPageWithNoClick) ? 0
                : t.TestMethod.Method.Name == nameof(JobTests.ShutdownStopsTheSyncAndTheUiThread) ? 2 : 1);
        }
    }
}
