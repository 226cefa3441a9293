// Stand-in for Google's geocoding service (http://maps.googleapis.com/maps/api/geocode/xml), which
// can't be reached here. The site's web.config names it as its proxy, so it gets the web part's
// request as a proxy does (absolute URI on the request line). It looks the address up in
// gazetteer.txt beside it (address, latitude, longitude; tab-separated) and answers in the
// service's XML shape: OK with the location, or ZERO_RESULTS for an address it doesn't know.
// Usage: mono stubs/Geocoder/bin/Geocoder.exe PORT   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Geocoder
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dictionary<string, string[]> places = new Dictionary<string, string[]>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gazetteer.txt")))
            {
                string[] fields = line.Split('\t');
                if (fields.Length == 3) places[fields[0]] = new string[] { fields[1], fields[2] };
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Geocoding service stand-in on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }      // the request's headers
                    string status = "404 Not Found", body = "";
                    Uri uri;
                    if (requestLine.Length == 3 && Uri.TryCreate(requestLine[1], UriKind.Absolute, out uri) && uri.AbsolutePath == "/maps/api/geocode/xml")
                    {
                        status = "200 OK";
                        body = Answer(places, Parameter(uri.Query, "address"));
                    }
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/xml; charset=UTF-8\r\nContent-Length: "
                        + content.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(content, 0, content.Length);
                }
            }
        }

        static string Parameter(string query, string name)
        {
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                if (pair.StartsWith(name + "=")) return Uri.UnescapeDataString(pair.Substring(name.Length + 1));
            }
            return "";
        }

        static string Answer(Dictionary<string, string[]> places, string address)
        {
            string[] location;
            if (!places.TryGetValue(address, out location))
                return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<GeocodeResponse>\n <status>ZERO_RESULTS</status>\n</GeocodeResponse>\n";
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<GeocodeResponse>\n <status>OK</status>\n <result>\n  <geometry>\n   <location>\n"
                + "    <lat>" + location[0] + "</lat>\n    <lng>" + location[1] + "</lng>\n   </location>\n  </geometry>\n </result>\n</GeocodeResponse>\n";
        }
    }
}
