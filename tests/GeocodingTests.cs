/*
 * Checks the static map with a local geocoder process on port 8765, which the example's web.config
 * names as its proxy. Known addresses give coordinates in the map's link and image, and an unknown
 * one shows the service's status. Without the process, the part reports that the service is out of
 * reach.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlreZo.Tests
{
    /// <summary>The static map, with the geocoding service's stand-in at the port that the example's web.config names.</summary>
    public class GeocodingTests
    {
        const string Part = "GoogleAPIKey=\"TESTKEY\" Interactive=\"false\" Address=\"Bundesplatz 3, Bern\" Zoom=\"16\" MapWidth=\"400\" MapHeight=\"250\" MapType=\"satellite\"";

        static T WithGeocoder<T>(Func<T> render)
        {
            using (Process geocoder = Site.Mono("\"" + Path.Combine(Site.Root, "stubs", "Geocoder", "bin", "Geocoder.exe") + "\" 8765"))
            {
                try
                {
                    // Reading the first output line blocks until the listener has started, so
                    // rendering never runs before it.
                    Assert.StartsWith("Geocoding service stand-in on 127.0.0.1:8765", geocoder.StandardOutput.ReadLine());
                    return render();
                }
                finally
                {
                    // Killing the process and waiting frees the port for the next test; Site
                    // disables parallel test runs.
                    geocoder.Kill();
                    geocoder.WaitForExit();
                }
            }
        }

        [Fact]
        public void KnownAddressesGiveTheirStaticMaps()
        {
            // The address query parameter replaces the part's Address; %C3%BC is the UTF-8 escape
            // of ü.
            string[] pages = WithGeocoder(() => new[] { Site.Render(Part), Site.Render(Part, "address=Paradeplatz%208,%20Z%C3%BCrich") });
            Assert.Contains("<a href='http://maps.google.com/maps?q=46.946694,7.444146' title='go to maps.google.com..' target=_blank>"
                + "<img src='http://maps.googleapis.com/maps/api/staticmap?center=46.946694,7.444146&zoom=16&size=400x250"
                + "&markers=color:red|label:.|46.946694,7.444146&maptype=satellite&key=TESTKEY&sensor=false'", pages[0]);
            Assert.Contains("staticmap?center=47.369741,8.539013&", pages[1]);
        }

        [Fact]
        public void UnknownAddressIsTheServicesError()
        {
            // The gazetteer has no entry for this address, so the geocoder answers ZERO_RESULTS.
            string html = WithGeocoder(() => Site.Render(Part, "address=Nowhere%201"));
            Assert.Contains("<br>Google Geocoding Error: ZERO_RESULTS", html);
        }

        [Fact]
        public void ServiceOutOfReachIsReported()
        {
            // With no listener on the port, the request fails, and the error text must go on with
            // a word character.
            string html = Site.Render(Part);
            Assert.Matches("Error accessing the Google Geocoding service:\\w", html);
            Assert.DoesNotContain("staticmap", html);
        }
    }
}
