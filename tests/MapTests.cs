/*
 * Checks the map part's HTML as Site.Render builds it from tag attributes, query string,
 * appSettings and Page_Init code. Cases cover script and embedded maps, where the address comes
 * from, options, directions, licensing and evaluation, and the switches that hide the part.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace AlreZo.Tests
{
    public class MapTests
    {
        /// <summary>
        /// The trailing space lets further attributes follow directly after the key.
        /// </summary>
        const string Key = "GoogleAPIKey=\"TESTKEY\" ";

        [Fact]
        public void ExampleShowsInteractiveMapForItsAddressAndTheEditorPart()
        {
            // The example page runs with zoom=12 in its query, which the script's map options must
            // show.
            string html = Site.Run("Default.aspx", "zoom=12");
            Assert.Contains("<script src='http://maps.googleapis.com/maps/api/js?v=3&key=YOUR-GOOGLE-API-KEY'", html);
            Assert.Contains("codeAddressAEGmapCanvas_1('Bundesplatz 3, Bern');", html);
            Assert.Contains("zoom: 12, center: latlng, mapTypeId: google.maps.MapTypeId.ROADMAP", html);
            Assert.Contains("<div id=\"AEGmapCanvas_1\" style=\"width:100%; height:400px\"></div>", html);
            Assert.Contains("GoogleMapInitializeAEGmapCanvas_1();//]]>", html);
            Assert.Contains("Google Map Web Part<br>", html);
            // With no install date set by the test, the notice counts all 30 days; compare the
            // cases at the evaluation test below.
            Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", html);
        }

        [Fact]
        public void MapTypeAndWidthInPixels()
        {
            // A numeric MapWidth becomes a pixel width, in place of the 100% width the example
            // shows.
            string html = Site.Render(Key + "Address=\"Bern\" MapType=\"hybrid\" MapWidth=\"640\" MapHeight=\"200\"");
            Assert.Contains("mapTypeId: google.maps.MapTypeId.HYBRID", html);
            Assert.Contains("style=\"width:640px; height:200px\"", html);
        }

        [Fact]
        public void QueryStringGivesTheAddressAndFillsItsPlaceholders()
        {
            string parts = Key + "Address=\"{street}, {city}\"";
            // Each {name} placeholder takes the query parameter of that name, and an address
            // parameter replaces the whole Address.
            Assert.Contains("codeAddressAEGmapCanvas_1('Bundesplatz 3, Bern');", Site.Render(parts, "street=Bundesplatz%203&city=Bern"));
            Assert.Contains("codeAddressAEGmapCanvas_1('Paradeplatz 8, Zurich');", Site.Render(parts, "address=Paradeplatz%208,%20Zurich"));
            // "{street}" arrives as a value and is not filled again, giving "{street}, Bern".
            Assert.Contains("codeAddressAEGmapCanvas_1('{street}, Bern');", Site.Render(parts, "street=%7Bstreet%7D&city=Bern"));
        }

        [Fact]
        public void LatitudeLongitudeWithEmptyAddressPlacesAMarkerAndTraffic()
        {
            // An empty Address with coordinates places a marker at them with an empty title, and
            // TrafficOverlay adds the traffic layer.
            string html = Site.Render(Key + "Address=\"\" Latitude=\"46.9466\" Longitude=\"7.4443\" TrafficOverlay=\"true\"");
            Assert.Contains("var latlng = new google.maps.LatLng(46.9466,7.4443);", html);
            Assert.Contains("var marker = new google.maps.Marker({ position: latlng, map: mapAEGmapCanvas_1, title: ''});", html);
            Assert.Contains("trafficLayer.setMap(mapAEGmapCanvas_1);", html);
        }

        [Fact]
        public void KmlAddressIsShownAsKmlLayer()
        {
            // An address naming a .kml file becomes a KmlLayer at an absolute URL on the request's
            // host, and no geocoding call is made.
            string html = Site.Render(Key + "Address=\"maps/offices.kml\"");
            Assert.Matches("new google.maps.KmlLayer\\('http://[^/]*/maps/offices.kml'\\);", html);
            Assert.DoesNotContain("codeAddressAEGmapCanvas_1('", html);
        }

        [Fact]
        public void WithoutApiKeyTheMapIsEmbedded()
        {
            // With no GoogleAPIKey an iframe is embedded instead. The height query parameter sets
            // its height, the address is URL-encoded ("Bundesplatz+3%2c+Bern"), and Zoom becomes
            // z=10.
            string html = Site.Render("Address=\"Bundesplatz 3, Bern\" Zoom=\"10\"", "height=500");
            Assert.Contains("<iframe width='100%' height='500' frameborder='0' style='border:0' src='https://maps.google.com/maps?q=Bundesplatz+3%2c+Bern&ie=UTF8&iwloc=&output=embed&z=10'></iframe>", html);
        }

        [Fact]
        public void DirectionsLinkInTemplateOrBelowTheMap()
        {
            // [getdirections] in the template becomes a link with daddr set to the address, and
            // the directions option supplies its text.
            string html = Site.Render(Key + "Address=\"Bern\" DirectionsLink=\"true\" Options=\"directions=Route\" FieldTemplate=\"Office: [getdirections]\"");
            Assert.Contains("<div class=AEGMHeader style='width:300px;'>Office: <a class=AEGMdirlink href='javascript:' onClick=\"javascript:window.open('http://maps.google.com/maps?f=d&daddr=Bern','Directions',", html);
            Assert.Contains(">Route</a></div>", html);

            // With no template and only coordinates, the link goes below the map with ll=lat,lng
            // and its default text.
            html = Site.Render(Key + "Address=\"\" Latitude=\"46.5\" Longitude=\"7.5\" DirectionsLink=\"true\"");
            Assert.Contains("</div><br/><a class=AEGMdirlink href='javascript:' onClick=\"javascript:window.open('http://maps.google.com/maps?f=d&ll=46.5,7.5',", html);
            Assert.Contains(">Get Directions</a>", html);
        }

        [Fact]
        public void OptionsSetScriptHeaderFooterStyleAndCentring()
        {
            // Options holds '|'-separated settings. Here parameter replaces the script's query,
            // key replaces the API key, https=1 switches the scheme, header and footer wrap the
            // centred map, and css adds a style block.
            string html = Site.Render(Key + "Address=\"Bern\" CenterMap=\"true\" Options=\"parameter=v=3.exp&libraries=places|key=KEY2|https=1|header=Offices|footer=End of map|css=.AEGMHeader{color:red}\"");
            Assert.Contains("<script src='https://maps.googleapis.com/maps/api/js?v=3.exp&libraries=places&key=KEY2'", html);
            Assert.Contains("<div style='width:100%; text-align:center'><center>Offices<style>.gmnoprint", html);
            Assert.Contains("</div>End of map</center></div><style>.AEGMHeader{color:red}</style>", html);
        }

        [Fact]
        public void QueryStringHeaderIsEncodedAndItsGoogleKeyIsUsed()
        {
            // A header from the query is HTML-encoded, and a googlekey from the query is
            // URL-encoded with '+' in both the script and the static map URL.
            string html = Site.Render(Key + "Address=\"Bern\"", "header=%3Ci%3EBern%3C/i%3E&googlekey=QUERY%20KEY");
            Assert.Contains("&lt;i&gt;Bern&lt;/i&gt;<style>", html);
            Assert.Contains("js?v=3&key=QUERY+KEY'", html);
            html = Site.Render(Key + "Interactive=\"false\" Address=\"\" Latitude=\"46.5\" Longitude=\"7.5\"", "googlekey=QUERY%20KEY");
            Assert.Contains("&maptype=roadmap&key=QUERY+KEY&sensor=false'", html);
        }

        [Fact]
        public void TraceListsFarmVersionAndOptions()
        {
            // With no SPBuildVersion setting the farm reports 16.0.4351.1000, traced here as major
            // 16 and build 4351.
            string html = Site.Render(Key + "Address=\"Bern\" Options=\"trace=1\"");
            Assert.Contains("<li>SP Version=16|Build=4351", html);
            Assert.Contains("<li>Option trace=1", html);
        }

        [Fact]
        public void ConfigurationViewShowsMapHeaderAndEvaluationNotice()
        {
            // With wp=1 the header is shown as a large title above the map. This lk value brings
            // the evaluation notice, while the same key as LicenseKey below is invalid.
            string html = Site.Render(Key + "Address=\"Bern\"", "wp=1&header=Offices&lk=AESU-2-1-30000-1-0");
            Assert.Contains("<div style='text-align:left;font-size:24px;color:#333;font-weight:100;font-family:Segoe UI;margin-bottom:5px'>Offices</div>", html);
            Assert.Contains("codeAddressAEGmapCanvas_1('Bern');", html);
            Assert.Contains("background:#eee;padding:8px'><a href='http://www.mapvendor.example/apps/page.asp?Q=5754'><font color=#c00>Evaluation Version</font>", html);
            Assert.DoesNotContain("Invalid License Key", html);
        }

        [Fact]
        public void EvaluationCountsDaysFromInstallAndExpiresAfterThirty()
        {
            // An install date 10 days back leaves 20 days; 40 days back expires the evaluation and
            // draws no map.
            Assert.Contains("<font color=green>30 day Evaluation period: 20 days left</font>", Site.Render(Key + "Address=\"Bern\"", pageInit: "Map.InstallDate = DateTime.Now.AddDays(-10);"));
            string html = Site.Render(Key + "Address=\"Bern\"", pageInit: "Map.InstallDate = DateTime.Now.AddDays(-40);");
            Assert.Contains("30 day Evaluation period has expired!<br><b><a href='http://www.mapvendor.example/apps/page.asp?Q=5754'><font color=#cc0000>Evaluation Version</font>", html);
            Assert.DoesNotContain("AEGmapCanvas", html);
        }

        /// <summary>
        /// Each key or setting must give its error before the link and draw no map canvas. The last
        /// case sets a later farm build, so the message names SP 2019.
        /// </summary>
        [Theory]
        [InlineData("AESU-2-1-30000-1-0", "", "Invalid License Key")]
        [InlineData("AESU-2-1", "", "License Key Error")]
        [InlineData("AESU-2-1-100-1-0", "", "No valid SP 2016 License Key")]
        [InlineData("AESU-2-1-27300-1-0", "<add key=\"SPBuildVersion\" value=\"16.0.10337.12109\"/>", "No valid SP 2019 License Key")]
        public void LicenceKeyIsChecked(string key, string appSettings, string error)
        {
            string html = Site.Render(Key + "Address=\"Bern\" LicenseKey=\"" + key + "\"", appSettings: appSettings);
            Assert.Contains(error + "<br><b><a href='http://www.mapvendor.example/apps/page.asp?Q=5754'>", html);
            Assert.DoesNotContain("AEGmapCanvas", html);
        }

        /// <summary>
        /// Each source must give a key that is read and rejected, which shows the part found it in
        /// place of the evaluation notice.
        /// </summary>
        [Theory]
        [InlineData("<add key=\"AESU\" value=\"AESU-2-1-30000-1-0\"/>", null)]
        [InlineData("<add key=\"AEWB\" value=\"AEWB-2-1-30000-1-0\"/>", null)]
        [InlineData("", "AESU-2-1-30000-1-0")]
        public void LicenceKeyIsReadFromSettingsAndLicenceFile(string appSettings, string licenceFile)
        {
            string html = Site.Render(Key + "Address=\"Bern\"", appSettings: appSettings, prepare: site =>
            {
                if (licenceFile != null) System.IO.File.WriteAllText(System.IO.Path.Combine(site, "\\Features\\AlreZo\\License.txt"), licenceFile);
            });
            Assert.Contains("Invalid License Key<br>", html);
        }

        [Fact]
        public void EdgeModeMetaTagUnlessChromeOrSwitchedOff()
        {
            // The edge-mode meta tag is expected unless the useragent query parameter names Chrome
            // or Options sets IE10=0.
            const string meta = "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>";
            Assert.Contains(meta, Site.Render(Key + "Address=\"Bern\""));
            Assert.DoesNotContain(meta, Site.Render(Key + "Address=\"Bern\"", "useragent=mozilla/5.0%20chrome/120.0"));
            Assert.DoesNotContain(meta, Site.Render(Key + "Address=\"Bern\" Options=\"IE10=0\""));
        }

        [Fact]
        public void DisabledPartRendersNothing()
        {
            // The AEdisabled query parameter or a Title ending in /disabled leaves the part's div
            // empty apart from whitespace.
            Assert.Matches("<div id=\"Map\">\\s*</div>", Site.Render(Key + "Address=\"Bern\"", "AEdisabled=1"));
            Assert.Matches("<div id=\"Map\">\\s*</div>", Site.Render(Key + "Address=\"Bern\" Title=\"Map/disabled\""));
        }

        [Fact]
        public void LatitudeThatIsNoNumberFallsBack()
        {
            // A Latitude that is not a number is reported, and the map falls back to LatLng(47,8).
            string html = Site.Render(Key + "Address=\"\" Latitude=\"north\"");
            Assert.Contains("Latitude or Longitude is not a valid number!<br/>", html);
            Assert.Contains("new google.maps.LatLng(47,8);", html);
        }
    }
}
