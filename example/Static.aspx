<%@ Page Language="C#" %>
<%@ Register TagPrefix="Map" Namespace="AlreZo" Assembly="AlreZo" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Static map</title></head>
<body>
<form runat="server">
<%-- A static map image: the part asks the geocoding service (its stand-in, see web.config) for the address's coordinates. --%>
<Map:EvviZa ID="Map" runat="server" Title="Office" Address="Bundesplatz 3, Bern" GoogleAPIKey="YOUR-GOOGLE-API-KEY"
    Interactive="false" MapType="roadmap" Zoom="15" MapWidth="600" MapHeight="400" />
</form>
</body>
</html>
