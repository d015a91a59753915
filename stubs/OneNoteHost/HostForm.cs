// Stand-in for OneNote: loads the add-in as OneNote loads a registered COM add-in, shows the
// ribbon it describes, and shows the notebook that Notebook holds.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace OneNoteHost
{
    /// <summary>
    /// Loads the add-in's assembly from the program folder, creates the class that carries the
    /// add-in's ProgId, and connects it with the notebook as its application. The XML from
    /// GetCustomUI becomes tabs of group boxes of buttons, and the named callbacks for onLoad,
    /// labels, screentips, images and clicks are called by reflection. The tree lists each
    /// section's pages newest first. It is rebuilt from a snapshot each time the notebook raises
    /// Changed, which is marshalled to the window with BeginInvoke.
    /// </summary>
    public class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Office's IRibbonUI has Invalidate and InvalidateControl, after which Office calls the get
    /// callbacks again; this one has no members, so labels, screentips and images are read only
    /// once, when the ribbon is built.
    /// </summary>
    public class RibbonUI : IRibbonUI { }

    public static class AddIn
    {
        public const string ProgId = "OneNoteWechat.Connect";

        /// <summary>
        /// Makes the class registered under the ProgId from the add-in's assembly in this folder,
        /// then connects it as OneNote does at startup.
        /// </summary>
        public static IDTExtensibility2 Connect(object application)
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OneNoteWechat.dll"));
            var type = assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                .Any(a => ((ProgIdAttribute)a).Value == ProgId));
            var addIn = (IDTExtensibility2)Activator.CreateInstance(type);
            Array custom = new object[0];
            addIn.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addIn.OnStartupComplete(ref custom);
            return addIn;
        }

        /// <summary>What OneNote calls on exit.</summary>
        public static void Disconnect(IDTExtensibility2 addIn)
        {
            Array custom = new object[0];
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        /// <summary>Calls a ribbon callback by the name that the ribbon XML gives.</summary>
        public static object Call(object addIn, string callback, string controlId)
        {
            return addIn.GetType().GetMethod(callback).Invoke(addIn, new object[] { new RibbonControl { Id = controlId } });
        }

        public static byte[] ReadStream(IStream stream)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            stream.Stat(out stat, 1);
            stream.Seek(0, 0, IntPtr.Zero);
            var bytes = new byte[stat.cbSize];
            stream.Read(bytes, bytes.Length, IntPtr.Zero);
            return bytes;
        }
    }

    public class HostForm : Form
    {
        static readonly XNamespace Ui = "http://schemas.microsoft.com/office/2006/01/customui";
        readonly Notebook _notebook;
        readonly TabControl _ribbon = new TabControl { Dock = DockStyle.Top, Height = 130 };
        // Neither view scrolls: under Mono a scroll can hang while the add-in's UI thread reads the display.
        readonly TreeView _tree = new TreeView { Dock = DockStyle.Left, Width = 260, HideSelection = false, Scrollable = false };
        readonly TextBox _page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true };
        readonly ToolTip _tips = new ToolTip();
        IDTExtensibility2 _addIn;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm(new Notebook(args.Length > 0 ? args[0] : "我的笔记本")));
        }

        public HostForm(Notebook notebook)
        {
            _notebook = notebook;
            Text = "OneNote";
            ClientSize = new Size(900, 600);
            Controls.Add(_page);
            Controls.Add(_tree);
            Controls.Add(_ribbon);
            _tree.AfterSelect += (s, e) => ShowPage(e.Node.Tag as XElement);
            _notebook.Changed += () => BeginInvoke(new Action(ShowNotebook));
            Load += (s, e) =>
            {
                _addIn = AddIn.Connect(_notebook);
                ShowRibbon(((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.OneNote"));
                ShowNotebook();
            };
            FormClosing += (s, e) => AddIn.Disconnect(_addIn);
        }

        void ShowRibbon(string xml)
        {
            var ui = XElement.Parse(xml);
            var onLoad = (string)ui.Attribute("onLoad");
            if (onLoad != null)
                _addIn.GetType().GetMethod(onLoad).Invoke(_addIn, new object[] { new RibbonUI() });
            foreach (var tab in ui.Descendants(Ui + "tab"))
            {
                var page = new TabPage(Label(tab, "label"));
                var left = 4;
                foreach (var group in tab.Elements(Ui + "group"))
                {
                    var box = new GroupBox { Text = Label(group, "label"), Location = new Point(left, 2), Size = new Size(16, 96) };
                    foreach (var button in group.Elements(Ui + "button"))
                    {
                        var id = (string)button.Attribute("id");
                        var control = new Button
                        {
                            Text = Label(button, "label"), Location = new Point(box.Width - 8, 18), Size = new Size(84, 72),
                            TextImageRelation = TextImageRelation.ImageAboveText, FlatStyle = FlatStyle.Flat
                        };
                        control.FlatAppearance.BorderSize = 0;
                        var image = Callback(button, "getImage") as IStream;
                        if (image != null)
                            control.Image = Image.FromStream(new MemoryStream(AddIn.ReadStream(image)));
                        _tips.SetToolTip(control, Label(button, "screentip"));
                        var onAction = (string)button.Attribute("onAction");
                        control.Click += (s, e) => AddIn.Call(_addIn, onAction, id);
                        box.Controls.Add(control);
                        box.Width += 88;
                    }
                    page.Controls.Add(box);
                    left += box.Width + 4;
                }
                _ribbon.TabPages.Add(page);
            }
        }

        /// <summary>A static attribute, else what its get callback answers.</summary>
        string Label(XElement element, string name)
        {
            return (string)element.Attribute(name) ?? Callback(element, "get" + char.ToUpper(name[0]) + name.Substring(1)) as string ?? "";
        }

        object Callback(XElement element, string attribute)
        {
            var callback = (string)element.Attribute(attribute);
            return callback == null ? null : AddIn.Call(_addIn, callback, (string)element.Attribute("id"));
        }

        void ShowNotebook()
        {
            string selected;
            var notebook = _notebook.Snapshot(out selected);
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            var root = _tree.Nodes.Add((string)notebook.Attribute("name"));
            foreach (var section in notebook.Elements())
            {
                var node = root.Nodes.Add((string)section.Attribute("name"));
                foreach (var page in section.Elements().Reverse())
                {
                    var child = node.Nodes.Add(TitleOf(page));
                    child.Tag = page;
                    if ((string)page.Attribute("ID") == selected) _tree.SelectedNode = child;
                }
            }
            // Newest page first, so the pages that fit are the latest; TreeView's ExpandAll would
            // scroll to the end.
            root.ExpandAll();
            _tree.EndUpdate();
        }

        static string TitleOf(XElement page)
        {
            var title = page.Element(Notebook.One + "Title");
            return title == null || title.Value == "" ? "无标题页" : title.Value;
        }

        void ShowPage(XElement page)
        {
            _page.Text = page == null ? "" : TitleOf(page) + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, page.Descendants(Notebook.One + "Data").Select(d => d.Value));
        }
    }
}
