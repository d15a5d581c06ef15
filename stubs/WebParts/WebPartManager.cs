// Stand-in for System.Web's WebPartManager and WebPartDisplayMode, which Mono's System.Web lacks.
// Compiled into the web part only off Windows (BellaRen.csproj); on Windows the framework's own types are used.
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode DesignDisplayMode = new WebPartDisplayMode("Design");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        public WebPartManager()
        {
            DisplayMode = BrowseDisplayMode;
        }

        public WebPartDisplayMode DisplayMode { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }

        // the manager on the page, if any
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }
    }
}
