using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.OneNote;

namespace OneNoteWechat.OneNote.Interop
{
    /// <summary>
    /// The add-in's own declaration of OneNote's IApplication: only the members OneNoteService
    /// calls, in OneNote's vtable order; the _VtblGap slots hold the methods it never calls.
    /// </summary>
    [ComImport]
    [Guid("452AC71A-B655-4967-A208-A4CC39DD7949")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IOneNoteApplication
    {
        void GetHierarchy(string bstrStartNodeID, HierarchyScope hsScope, out string pbstrHierarchyXmlOut, XMLSchema xsSchema);
        void _VtblGap1_1();
        void OpenHierarchy(string bstrPath, string bstrRelativeToObjectID, out string pbstrObjectID, CreateFileType cftIfNotExist);
        void _VtblGap2_1();
        void CreateNewPage(string bstrSectionID, out string pbstrPageID, NewPageStyle npsNewPageStyle);
        void _VtblGap3_2();
        void GetPageContent(string bstrPageID, out string pbstrPageXmlOut, PageInfo pageInfoToExport, XMLSchema xsSchema);
        void UpdatePageContent(string bstrPageChangesXmlIn, DateTime dateExpectedLastModified, XMLSchema xsSchema, bool force);
        void _VtblGap4_2();
        void NavigateTo(string bstrHierarchyObjectID, string bstrObjectID, bool fNewWindow);
    }
}
