// Stand-in for Office's interop assemblies (Extensibility, office, Microsoft.Office.Interop.OneNote),
// which no registry here serves: only the members that the add-in and the OneNote stand-in use,
// enum values as Office has them.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_Startup = 1 }

    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0 }

    public interface IDTExtensibility2
    {
        void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string ribbonId);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public interface IRibbonUI
    {
    }
}

namespace Microsoft.Office.Interop.OneNote
{
    public enum HierarchyScope { hsSections = 3 }

    public enum XMLSchema { xs2013 = 2 }

    public enum CreateFileType { cftSection = 3 }

    public enum NewPageStyle { npsBlankPageWithTitle = 1 }

    public enum PageInfo { piBasic = 0 }
}
