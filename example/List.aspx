<%@ Page Language="C#" %>
<%@ Register TagPrefix="Map" Namespace="AlreZo" Assembly="AlreZo" %>
<script runat="server">
    // As SharePoint's connection does: hands the list view's row provider (Offices.txt) to the map before its PreRender.
    void Page_Load(object sender, EventArgs e)
    {
        Map.SetConnectionInterface(new Microsoft.SharePoint.WebPartPages.ListViewRowProvider(Server.MapPath("Offices.txt")));
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Offices</title></head>
<body>
<form runat="server">
<%-- The map of the list's selected office (?ID=), with its fields above it. --%>
<Map:EvviZa ID="Map" runat="server" Title="Offices" Address="Street,City" GoogleAPIKey="YOUR-GOOGLE-API-KEY"
    Zoom="16" MapWidth="100" MapHeight="400" FieldTemplate="<b>{Title}</b>, {Street}, {City}<br/>Phone {Phone}, opened {Opened}/style=margin-bottom:4px" />
</form>
</body>
</html>
