<%@ Page Language="C#" %>
<%@ Register TagPrefix="Map" Namespace="AlreZo" Assembly="AlreZo" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Map web part</title></head>
<body>
<form runat="server">
<%-- The part's settings, as SharePoint stores them; the query string may override the address and zoom. --%>
<Map:EvviZa ID="Map" runat="server" Title="Office" Address="Bundesplatz 3, Bern" GoogleAPIKey="YOUR-GOOGLE-API-KEY"
    MapType="roadmap" Zoom="15" MapWidth="100" MapHeight="400" DirectionsLink="true" />
<%-- The tool pane: the part's editor parts. --%>
<% foreach (Control part in Map.CreateEditorParts()) part.RenderControl(new HtmlTextWriter(Response.Output)); %>
</form>
</body>
</html>
