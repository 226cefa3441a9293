/*
 * An editor part that shows fixed product and link text plus, when set, the value of
 * EvviZa.licenseInfo; it edits no properties, so SyncChanges does nothing and ApplyChanges always
 * reports success.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace AlreZo {
    public class MyEditor : System.Web.UI.WebControls.WebParts.EditorPart   
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("Google Map Web Part<br>&copy; 2020 <a href='http://www.contoso.example/sharepoint' title='Contoso Labs Sharepoint Homepage'>CONTOSO LABS</a>");
            writer.Write("<br><span style='color:gray'>Version 1.2.20</span>");
            writer.Write("&nbsp;<a href='http://www.contoso.example/apps/page.asp?Q=5754' target=_blank>(Details..)</a>");
            // The green line is written only when EvviZa.licenseInfo differs from the empty
            // string.
            if( EvviZa.licenseInfo != "" ){ writer.Write("<br/><font color=green>" + EvviZa.licenseInfo + "</font>"); }
        }

        public override void SyncChanges() { }

        /// <summary>
        /// Returning true reports the apply step as successful to the web part framework.
        /// </summary>
        public override bool ApplyChanges() { return true; }
    }
}
