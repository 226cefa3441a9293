// Stand-ins for what SharePoint's ASP.NET gives a web part and Mono's System.Web lacks. They are
// global-namespace types, so the web part's code binds to them before the framework's types.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

/// <summary>A web part as SharePoint's ASP.NET has it: with editor parts, and a Direction that renders.</summary>
public abstract class WebPart : System.Web.UI.WebControls.WebParts.WebPart
{
    public virtual EditorPartCollection CreateEditorParts()
    {
        return EditorPartCollection.Empty;
    }

    public override ContentDirection Direction
    {
        get { return ContentDirection.NotSet; }
        set { }
    }
}

/// <summary>The page's web part manager: a page here has none.</summary>
public class WebPartManager
{
    public static WebPartManager GetCurrentWebPartManager(Page page)
    {
        return null;
    }
}

/// <summary>Marks the method through which a connection hands a provider to its consumer.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class ConnectionConsumerAttribute : Attribute
{
    public ConnectionConsumerAttribute(string displayName) { }
}
