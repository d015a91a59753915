/*
 * Hosts the add-in inside OneNote as a COM object. The static constructor makes dependency
 * assemblies load from the add-in's own folder. OnConnection records the host application object,
 * starts the dedicated UI thread and starts SyncService. OnDisconnection and OnBeginShutdown both
 * go through StopSession, which stops syncing and releases the host reference as the UI thread
 * shuts down. The _shuttingDown flag gates OneNoteApp and the repeat SyncService.Start in
 * OnStartupComplete, so the host object is only handed out between a successful connection and the
 * start of shutdown. Ribbon callbacks serve the embedded XML, labels, tooltips and PNG icons, and
 * they post the bind and help dialogs to the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Extensibility;
using Microsoft.Office.Core;
using OneNoteWechat.Logging;
using OneNoteWechat.Sync;

namespace OneNoteWechat.AddIn
{
    /// <summary>
    /// OneNote COM add-in. Responsibilities only:
    ///   1. OnConnection / OnStartupComplete → start SyncService background poll
    ///   2. Ribbon XML loading (GetCustomUI from embedded resource)
    ///   3. 绑定 / 立即同步 ribbon 动作
    /// </summary>
    [ComVisible(true)]
    [Guid("7C2A9A41-53E8-4F2B-9D06-1B7E4C0A8F21")]
    [ProgId("OneNoteWechat.Connect")]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Returned when the embedded ribbon resource is missing or cannot be read, so the host
        /// gets valid markup with no custom controls instead of an exception.
        /// </summary>
        const string EmptyRibbonXml =
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\"></customUI>";

        /// <summary>
        /// Set by both the constructor and OnConnection. StopSession clears it only while it still
        /// points at the instance being stopped, so one instance's shutdown never wipes out a
        /// different instance.
        /// </summary>
        private static Connect _instance;
        private static string _addInDirectory;
        /// <summary>
        /// Host application object passed to OnConnection. StopSession swaps it to null atomically,
        /// so the COM reference is handed to the release step at most once.
        /// </summary>
        private object _oneNoteApp;
        /// <summary>
        /// Starts true so OneNoteApp returns null before OnConnection has run. It is volatile so
        /// that a write made on one thread is seen by readers on other threads.
        /// </summary>
        private volatile bool _shuttingDown = true;

        public Connect()
        {
            _instance = this;
            // Logging failures are swallowed so that a problem with the log folder cannot make COM
            // creation of the add-in fail.
            try
            {
                Logger.Initialize();
                Logger.Info("Connect ctor invoked");
            }
            catch { }
        }

        /// <summary>
        /// Appends one timestamped line with the process id and name to boot-trace.log in the same
        /// folder Logger uses. It writes directly and does not depend on Logger, because it runs
        /// from the static constructor before any instance exists.
        /// </summary>
        private static void WriteBootTrace()
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OneNoteWechat", "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "boot-trace.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                " static-ctor pid=" + Process.GetCurrentProcess().Id +
                " process=" + Process.GetCurrentProcess().ProcessName +
                Environment.NewLine);
        }

        /// <summary>
        /// Runs once, before the first use of Connect. It registers the resolver before any
        /// instance code can need a dependency DLL stored beside the add-in.
        /// </summary>
        static Connect()
        {
            try { WriteBootTrace(); }
            catch { }

            // Captures the add-in's folder once. OnAssemblyResolve probes only this folder.
            _addInDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name);
                var candidate = Path.Combine(_addInDirectory, name.Name + ".dll");
                if (File.Exists(candidate))
                    return Assembly.LoadFrom(candidate);
            }
            catch { }
            return null;
        }

        public static Connect Instance { get { return _instance; } }
        public object OneNoteApp { get { return _shuttingDown ? null : _oneNoteApp; } }

        /// <summary>
        /// Called by the host when the add-in loads. Any failure tears the session down through
        /// StopSession, so no half-started sync service or UI thread is left running.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode,
            object addInInst, ref Array custom)
        {
            try
            {
                _instance = this;
                _shuttingDown = false;
                _oneNoteApp = application;
                Logger.Initialize();
                Logger.Info("OneNoteWechat connected (" + connectMode + ")");
                try
                {
                    // Adds TLS 1.2 and 1.3 to whatever protocols are already enabled process-wide.
                    // If the runtime rejects the value and throws, the error is only logged and
                    // the rest of startup goes on.
                    System.Net.ServicePointManager.SecurityProtocol |=
                        System.Net.SecurityProtocolType.Tls12 |
                        System.Net.SecurityProtocolType.Tls13;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to enable TLS 1.2/1.3: " + ex.Message);
                }
                // Starts the STA thread that OnBind, OnHelp and StopSession's cleanup rely on.
                // EnsureStarted returns at once if a session already exists.
                UI.UiThread.EnsureStarted();
                Logger.Info("UI thread start requested, build=" +
                            System.Diagnostics.FileVersionInfo.GetVersionInfo(
                                Assembly.GetExecutingAssembly().Location).FileVersion);

                // Start is reached here and again from OnStartupComplete, so a normal load calls
                // it twice.
                SyncService.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("OnConnection failed", ex);
                StopSession("connection failure");
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                Logger.Info("Startup complete");
                // Skipped once StopSession has run, for example after OnConnection failed, so a
                // torn-down session is not restarted.
                if (!_shuttingDown) SyncService.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("OnStartupComplete failed", ex);
            }
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            StopSession("OnDisconnection " + removeMode);
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            StopSession("OnBeginShutdown");
        }

        /// <summary>
        /// The order matters. The flag is raised first, so OneNoteApp stops handing out the host
        /// object. Sync is stopped before the reference is taken away. The COM release itself runs
        /// as the UiThread cleanup: after the UI pump exits, or at once when no UI session is live.
        /// </summary>
        private void StopSession(string reason)
        {
            Logger.Info(reason);
            _shuttingDown = true;
            SyncService.Stop();
            // Takes the reference and nulls the field in one step. If StopSession runs twice, for
            // example OnBeginShutdown followed by OnDisconnection, only the first call gets a
            // non-null object to release.
            var app = System.Threading.Interlocked.Exchange(ref _oneNoteApp, null);
            if (object.ReferenceEquals(_instance, this))
                _instance = null;
            try
            {
                // The returned task is not awaited. The release and GC.Collect run later on the UI
                // thread as it finishes, or synchronously right here when no UI session exists.
                UI.UiThread.Shutdown(() =>
                {
                    try
                    {
                        if (app != null && Marshal.IsComObject(app))
                            Marshal.ReleaseComObject(app);
                        Logger.Info("OneNote COM reference released");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("ReleaseComObject failed", ex);
                    }
                    finally { app = null; }
                    // Collects right after dropping the reference, so unreachable COM wrappers can
                    // be reclaimed without waiting for a later collection.
                    GC.Collect();
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Shutdown failed", ex);
            }
        }

        // ---------- IRibbonExtensibility ----------

        const string RibbonResourceName = "OneNoteWechat.Ribbon.CustomUI.xml";

        /// <summary>
        /// Returns the same embedded ribbon XML for every ribbonId; the id is only logged.
        /// Logger.Initialize returns at once when logging is already set up, so calling it again
        /// here costs nothing.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            try
            {
                Logger.Initialize();
                Logger.Info("GetCustomUI requested for ribbonId='" +
                            (ribbonId ?? "<null>") + "'");
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(RibbonResourceName))
                {
                    if (stream == null)
                    {
                        Logger.Warn("Ribbon resource not found: " + RibbonResourceName);
                        return EmptyRibbonXml;
                    }
                    using (var reader = new StreamReader(stream))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("GetCustomUI failed", ex);
                return EmptyRibbonXml;
            }
        }

        public void OnRibbonLoad(IRibbonUI ribbonUI)
        {
            Logger.Info("Ribbon loaded");
        }

        public string GetTabLabel(IRibbonControl control) { return "微信收集"; }
        public string GetGroupLabel(IRibbonControl control) { return "公众号文章"; }

        /// <summary>
        /// GetLabel, GetScreentip and MapControlToIcon switch on the same three control ids. For
        /// any other control, the label falls back to the raw id and the tip to an empty string.
        /// </summary>
        public string GetLabel(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnSync": return "立即同步";
                case "btnBind": return "绑定微信";
                case "btnHelp": return "使用帮助";
                default: return control.Id;
            }
        }

        public string GetScreentip(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnSync": return "立即拉取微信公众号收集的文章并写入 OneNote";
                case "btnBind": return "获取绑定码，绑定微信公众号";
                case "btnHelp": return "查看使用说明";
                default: return "";
            }
        }

        /// <summary>
        /// Supplies the button artwork: returns an IStream containing the raw
        /// PNG bytes of the embedded icon resource mapped to the control.
        /// </summary>
        public IStream GetImage(IRibbonControl control)
        {
            try
            {
                // A null control maps to no icon, so the button is drawn without an image instead
                // of failing.
                var controlId = control == null ? null : control.Id;
                var iconKey = MapControlToIcon(controlId);
                if (string.IsNullOrEmpty(iconKey)) return null;

                var resourceName = "OneNoteWechat.Ribbon.Icons." + iconKey + ".png";
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.Warn("Ribbon icon resource missing: " + resourceName);
                        return null;
                    }
                    // Reads in a loop because Stream.Read may return fewer bytes than requested. A
                    // zero-length read ends the loop early, and only the bytes actually read are
                    // passed on.
                    var bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count <= 0) break;
                        read += count;
                    }
                    // SHCreateMemStream copies the buffer into a new COM memory stream, so the
                    // managed array is not needed once the call returns.
                    return SHCreateMemStream(bytes, (uint)read);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("GetImage failed for '" +
                    (control == null ? "<null>" : control.Id) + "'", ex);
                return null;
            }
        }

        private static string MapControlToIcon(string controlId)
        {
            switch (controlId)
            {
                case "btnSync": return "Sync";
                case "btnBind": return "Bind";
                case "btnHelp": return "Help";
                default: return null;
            }
        }

        /// <summary>
        /// Shell API used by GetImage. SizeParamIndex = 1 tells the marshaller to take the array
        /// length from cbInit.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHCreateMemStream")]
        static extern IStream SHCreateMemStream(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pInit,
            uint cbInit);

        public void OnSync(IRibbonControl control)
        {
            // Calls SyncService directly on the ribbon callback's thread, without going through
            // the UI thread.
            SyncService.SyncNowManual();
        }

        /// <summary>
        /// Shows the bind dialog modally on the dedicated UI thread, owned by the hidden anchor
        /// form, so OneNote's thread returns from the click at once. With no UI session, Post's
        /// task is cancelled, and nothing is shown or logged.
        /// </summary>
        public void OnBind(IRibbonControl control)
        {
            UI.UiThread.Post(() =>
            {
                using (var dialog = new UI.BindDialog())
                {
                    dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                    // TopMost keeps the dialog above OneNote, because its owner is an invisible
                    // off-screen form.
                    dialog.TopMost = true;
                    dialog.ShowDialog(UI.UiThread.Anchor);
                }
            });
        }

        public void OnHelp(IRibbonControl control)
        {
            // Follows the same pattern as OnBind: a modal message box on the UI thread, parented
            // to the anchor. The logs folder named in the text is the one Logger writes to.
            UI.UiThread.Post(() =>
            {
                System.Windows.Forms.MessageBox.Show(UI.UiThread.Anchor,
                    "微信公众号文章收集 → OneNote\r\n\r\n" +
                    "1. 点击「绑定微信」获取 8 位绑定码；\r\n" +
                    "2. 关注微信公众号，并将绑定码发送给公众号；\r\n" +
                    "3. 绑定成功后，把公众号文章分享/发送给该公众号；\r\n" +
                    "4. OneNote 打开时每 60 秒自动检查并收集文章；\r\n" +
                    "   启动、绑定成功和网络恢复后也会自动检查；\r\n" +
                    "   也可点击「立即同步」，无需等待下一次检查；\r\n" +
                    "5. 文章将写入笔记本中的「微信收集」分区。\r\n\r\n" +
                    "日志目录: %AppData%\\OneNoteWechat\\logs",
                    "使用帮助",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            });
        }
    }
}
