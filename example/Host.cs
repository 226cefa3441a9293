// Serves one request of an ASP.NET site through ASP.NET's own hosting, as the page's web server
// does, with a browser's User-Agent header, and prints the page's HTML.
// Usage: mono example/bin/Host.exe SITE PAGE [QUERY]
//   SITE  a folder whose bin/ holds Host.exe, AlreZo.dll and Microsoft.SharePoint.dll (e.g. example)
//   PAGE  a page in it (e.g. Default.aspx)
//   QUERY a query string without '?' (e.g. address=Bundesplatz%203,%20Bern&zoom=12)
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AlreZo.Example
{
    public class Host : MarshalByRefObject
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: mono Host.exe SITE PAGE [QUERY]");
                return 2;
            }
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(args[0]));
            Console.Write(host.Process(args[1], args.Length > 2 ? args[2] : ""));
            return 0;
        }

        public string Process(string page, string query)
        {
            StringWriter output = new StringWriter();
            BrowserRequest request = new BrowserRequest(page, query, output);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return output.ToString();
        }
    }

    public class BrowserRequest : SimpleWorkerRequest
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public BrowserRequest(string page, string query, TextWriter output) : base(page, query, output) { }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderUserAgent) return "Mozilla/5.0 (X11; Linux x86_64; rv:128.0) Gecko/20100101 Firefox/128.0";
            return base.GetKnownRequestHeader(index);
        }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            Done.Set();
        }
    }
}
