using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Data.OleDb;

namespace BellaRen {
    #region global Text declarations.

    /// <summary>
    /// Editor part with no editable fields: it only paints fixed text into the tool pane, so the
    /// web part's properties are never read or written here.
    /// </summary>
    public class MyEditor : System.Web.UI.WebControls.WebParts.EditorPart {

        ///******************************************************** EditorPannel paints Web Part information.
        ///
        protected override void RenderContents(HtmlTextWriter writer) {            
            // This markup is written unencoded, so any text added here must be HTML-escaped by
            // hand.
            writer.Write("XY SQL Edit Web Part<br>&copy; 2025 <a href='http://www.fabrikam.example/sharepoint' title='Fabrikam Sharepoint Homepage'>FABRIKAM LTD</a><br>");
            writer.Write("<span style='color:gray'>Version 1.2.11</span>&nbsp;");
            writer.Write("<a href='http://www.fabrikam.example/apps/page.asp?Q=5753' target=_blank>(Details..)</a>");
        }

        //   * SynchChanges and ApplyChanges contains the logic to transfer values from 
        //   * the custom editor to the Web Part class. For this example, we don't
        //   * need to transfer any values, so we'll just return true from
        //   * ApplyChanges.
        public override void SyncChanges()
        {
        }

        public override bool ApplyChanges()
        {
            // Returning false would report the apply as failed to the editor zone.
            return true;
        }
       
    }

    #endregion


}
