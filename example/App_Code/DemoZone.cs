// The example's web part zone, as SharePoint's zone draws the chrome: it writes each web part's outer <div>
// (ClientID, CssClass) and its contents, since Mono's WebPart cannot render its own outer tag (Direction throws).
// With ?ToolPaneView=2 it also draws the part's editor parts, as SharePoint's tool pane does.
// In an async postback ASP.NET draws the update panels by themselves; Mono draws them only inside their parent, so the zone does.
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Example
{
    public class DemoZone : Control
    {
        private static readonly MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void RenderPart(HtmlTextWriter writer, WebControl part)
        {
            writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\">");
            renderContents.Invoke(part, new object[] { writer });
            writer.Write("</div>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            ScriptManager manager = ScriptManager.GetCurrent(Page);
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null)
                {
                    control.RenderControl(writer);
                    continue;
                }
                RenderPart(writer, part);
                if (manager != null && manager.IsInAsyncPostBack)
                {
                    // Mono's Part hides Control.Controls with an empty collection of its own
                    foreach (Control child in ((Control)part).Controls)
                        if (child is UpdatePanel) child.RenderControl(writer);
                }
                if (Page.Request.QueryString["ToolPaneView"] == "2")
                {
                    // Mono's WebPart has no CreateEditorParts: the web part's own method is called by name
                    object editors = part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
                    foreach (EditorPart editor in (EditorPartCollection)editors) RenderPart(writer, editor);
                }
            }
        }
    }
}
