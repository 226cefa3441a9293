/*
 * Renders maps whose address and fields come from a connected list's selected row. Each test
 * either runs the example's List.aspx or writes its own list, with '|' between columns, and
 * connects it to the part in Page_Init.
 */
using System;
using System.IO;
using Xunit;

namespace AlreZo.Tests
{
    /// <summary>The map of a connected list's selected row, through the list view's stand-in.</summary>
    public class ConnectedListTests
    {
        /// <summary>
        /// This runs in Page_Init, so the provider is set before the part renders. Server.MapPath
        /// finds Test.txt in the site copy that RenderList writes.
        /// </summary>
        const string Connect = "Map.SetConnectionInterface(new Microsoft.SharePoint.WebPartPages.ListViewRowProvider(Server.MapPath(\"Test.txt\")));";

        /// <summary>
        /// The '|' separators become tabs because the provider splits rows on tabs.
        /// </summary>
        static string RenderList(string attributes, string list, string query = "", string appSettings = "")
        {
            return Site.Render("GoogleAPIKey=\"TESTKEY\" " + attributes, query, appSettings, Connect,
                site => File.WriteAllText(Path.Combine(site, "Test.txt"), list.Replace("|", "\t")));
        }

        [Fact]
        public void ExampleShowsEachSelectedRowsAddressAndFields()
        {
            // The provider picks the row whose ID equals the query's, so the address and header
            // must follow the query.
            string html = Site.Run("List.aspx", "ID=1");
            Assert.Contains("codeAddressAEGmapCanvas_1('Bundesplatz 3,Bern');", html);
            Assert.Contains("<div class=AEGMHeader style='width:100%;margin-bottom:4px'><b>Head office</b>, Bundesplatz 3, Bern<br/>Phone +41 31 322 21 11", html);
            html = Site.Run("List.aspx", "ID=2");
            Assert.Contains("codeAddressAEGmapCanvas_1('Paradeplatz 8,Zürich');", html);
            Assert.Contains("<b>Zurich office</b>, Paradeplatz 8, Z&#252;rich<br/>Phone +41 44 333 11 11", html);
        }

        [Fact]
        public void FieldTemplateShowsDatesLookupsAndUrls()
        {
            // In the trace, a lookup value keeps only its text after ';#' and a URL value keeps
            // its part before the comma. The absent Fax column leaves an empty field between
            // pipes, angle brackets are encoded, and the text after '/' joins the header's style.
            string html = RenderList("Address=\"Street\" FieldTemplate=\"{Opened}|{Manager}|{Website}|{Fax}|{Contact}|end/style=color:red\"",
                "ID|Street|Opened|Manager|Website|Contact\n1|Bundesplatz 3|2009-03-02|3;#Anna Meier|http://offices.example/bern, Bern office|Reception <bern@offices.example>");
            Assert.Contains("<div class=AEGMHeader style='width:300px;color:red'>" + string.Format("{0:d}", new DateTime(2009, 3, 2))
                + "|Anna Meier|http://offices.example/bern||Reception &lt;bern@offices.example&gt;|end</div>", html);
        }

        [Fact]
        public void LatitudeLongitudeAndPolygonColumnsWithEmptyAddress()
        {
            string html = RenderList("Address=\"\"", "ID|Latitude|Longitude|Polygon\n1|46.5|7.25|46.1,7.1;46.2,7.2;46.3,7.1");
            Assert.Contains("var latlng = new google.maps.LatLng(46.5,7.25);", html);
            Assert.Contains("  new google.maps.LatLng(46.1,7.1),\n  new google.maps.LatLng(46.2,7.2),\n  new google.maps.LatLng(46.3,7.1)\n  ];", html);
            Assert.Contains("polyPathAEGmapCanvas_1.setMap(mapAEGmapCanvas_1);", html);
            Assert.Contains("var marker = new google.maps.Marker({ position: latlng", html);
            // 'see site plan' is not a coordinate pair, so its point becomes LatLng(NaN), while
            // the valid pair before it stays.
            html = RenderList("Address=\"\"", "ID|Polygon\n1|46.1,7.1;see site plan");
            Assert.Contains("  new google.maps.LatLng(46.1,7.1),\n  new google.maps.LatLng(NaN)\n  ];", html);
        }

        [Fact]
        public void AddressColumnThatTheListLacksIsReported()
        {
            // The list has no Zip column, so the error names Zip and lists every column the list
            // does have.
            string html = RenderList("Address=\"Street,Zip\"", "ID|Street\n1|Bundesplatz 3");
            Assert.Contains("Column 'Zip' does not belong to list!<br/><b>Available columns:</b><br/>ID<br/>Street<br/>", html);
        }

        [Fact]
        public void EmptyAddressShowsTheSuppressingMessage()
        {
            // Street and City hold only spaces, so the suppressing setting's text shows and no map
            // canvas is drawn.
            string html = RenderList("Address=\"Street,City\"", "ID|Street|City\n1| | ", appSettings: "<add key=\"AEGC_SuppressEmptyAddressError\" value=\"No address for this office\"/>");
            Assert.Contains("No address for this office", html);
            Assert.DoesNotContain("AEGmapCanvas", html);
        }

        [Fact]
        public void ListWithNoRowsShowsThePartsCoordinates()
        {
            // With only a header row the provider hands over null, and the part falls back to its
            // own Latitude and Longitude.
            string html = RenderList("Address=\"Street\" Latitude=\"46.25\" Longitude=\"7.75\"", "ID|Street\n");
            Assert.Contains("var latlng = new google.maps.LatLng(46.25,7.75);", html);
            Assert.Contains("var marker = new google.maps.Marker({ position: latlng", html);
        }
    }
}
