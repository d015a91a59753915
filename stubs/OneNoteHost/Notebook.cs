// Stand-in for OneNote's application object: one notebook held in memory, answering the calls
// that the add-in makes through its IOneNoteApplication.
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Interop.OneNote;
using OneNoteWechat.OneNote.Interop;

namespace OneNoteHost
{
    /// <summary>
    /// Keeps one notebook as XML under a lock and answers the add-in's calls from it. It raises
    /// Changed after OpenHierarchy, CreateNewPage, UpdatePageContent and NavigateTo, even where
    /// nothing changed.
    /// </summary>
    public class Notebook : IOneNoteApplication
    {
        public static readonly XNamespace One = "http://schemas.microsoft.com/office/onenote/2013/onenote";

        readonly object _gate = new object();
        /// <summary>The notebook: Section elements, each holding its pages' whole XML.</summary>
        readonly XElement _notebook;
        string _selectedPageId;

        /// <summary>Raised on the calling thread after any change; the window marshals it.</summary>
        public event Action Changed;

        public Notebook(string name)
        {
            _notebook = new XElement(One + "Notebook", new XAttribute("name", name), new XAttribute("ID", NewId()));
        }

        static string NewId() { return "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}{1}{B0}"; }

        /// <summary>A copy of the notebook with its pages, and the page NavigateTo selected.</summary>
        public XElement Snapshot(out string selectedPageId)
        {
            lock (_gate)
            {
                selectedPageId = _selectedPageId;
                return new XElement(_notebook);
            }
        }

        public void GetHierarchy(string bstrStartNodeID, HierarchyScope hsScope, out string pbstrHierarchyXmlOut, XMLSchema xsSchema)
        {
            lock (_gate)
                pbstrHierarchyXmlOut = new XElement(One + "Notebooks", new XAttribute(XNamespace.Xmlns + "one", One),
                    new XElement(One + "Notebook", _notebook.Attributes(),
                        _notebook.Elements().Select(s => new XElement(One + "Section", s.Attributes())))).ToString();
        }

        public void OpenHierarchy(string bstrPath, string bstrRelativeToObjectID, out string pbstrObjectID, CreateFileType cftIfNotExist)
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(bstrPath);
            lock (_gate)
            {
                var section = _notebook.Elements().FirstOrDefault(s => (string)s.Attribute("name") == name);
                if (section == null)
                {
                    if (cftIfNotExist != CreateFileType.cftSection || bstrRelativeToObjectID != (string)_notebook.Attribute("ID"))
                        throw new System.IO.FileNotFoundException("没有这个分区", bstrPath);
                    section = new XElement(One + "Section", new XAttribute("name", name), new XAttribute("ID", NewId()));
                    _notebook.Add(section);
                }
                pbstrObjectID = (string)section.Attribute("ID");
            }
            Changed?.Invoke();
        }

        public void CreateNewPage(string bstrSectionID, out string pbstrPageID, NewPageStyle npsNewPageStyle)
        {
            pbstrPageID = NewId();
            lock (_gate)
                Find(bstrSectionID).Add(new XElement(One + "Page", new XAttribute("ID", pbstrPageID),
                    new XElement(One + "Title", new XElement(One + "OE", new XElement(One + "T", new XCData(""))))));
            Changed?.Invoke();
        }

        public void GetPageContent(string bstrPageID, out string pbstrPageXmlOut, PageInfo pageInfoToExport, XMLSchema xsSchema)
        {
            lock (_gate)
                pbstrPageXmlOut = Find(bstrPageID).ToString();
        }

        public void UpdatePageContent(string bstrPageChangesXmlIn, DateTime dateExpectedLastModified, XMLSchema xsSchema, bool force)
        {
            var page = XElement.Parse(bstrPageChangesXmlIn);
            lock (_gate)
                Find((string)page.Attribute("ID")).ReplaceWith(page);
            Changed?.Invoke();
        }

        public void NavigateTo(string bstrHierarchyObjectID, string bstrObjectID, bool fNewWindow)
        {
            lock (_gate)
            {
                Find(bstrHierarchyObjectID);
                _selectedPageId = bstrHierarchyObjectID;
            }
            Changed?.Invoke();
        }

        XElement Find(string id)
        {
            return _notebook.Descendants().FirstOrDefault(e => (string)e.Attribute("ID") == id)
                ?? throw new ArgumentException("没有这个对象: " + id);
        }

        // Slots of OneNote's IApplication that the add-in never calls.
        public virtual void _VtblGap1_1() { }
        public virtual void _VtblGap2_1() { }
        public virtual void _VtblGap3_2() { }
        public virtual void _VtblGap4_2() { }
    }
}
