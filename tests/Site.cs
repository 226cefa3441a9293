// Runs the example's runner as its users do, on a copy of the built example with a page that the test writes.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreZo.Tests
{
    static class Site
    {
        public static readonly string Root = FindRoot();
        static readonly string Example = Path.Combine(Root, "example");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "example", "Host.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Renders a page holding one map part with the given attributes, after the page's own code in Page_Init.</summary>
        public static string Render(string attributes, string query = "", string appSettings = "", string pageInit = "", Action<string> prepare = null)
        {
            string page = "<%@ Page Language=\"C#\" %>\n<%@ Register TagPrefix=\"Map\" Namespace=\"AlreZo\" Assembly=\"AlreZo\" %>\n"
                + "<script runat=\"server\">void Page_Init(object sender, EventArgs e) { " + pageInit + " }</script>\n"
                + "<html><head runat=\"server\"><title>Test</title></head><body><form runat=\"server\">\n"
                + "<Map:EvviZa ID=\"Map\" runat=\"server\" " + attributes + " />\n"
                + "<% foreach (Control part in Map.CreateEditorParts()) part.RenderControl(new HtmlTextWriter(Response.Output)); %>\n"
                + "</form></body></html>\n";
            return Run("Test.aspx", query, site =>
            {
                File.WriteAllText(Path.Combine(site, "Test.aspx"), page);
                string config = Path.Combine(site, "web.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace("<configuration>", "<configuration><appSettings>" + appSettings + "</appSettings>"));
                if (prepare != null) prepare(site);
            });
        }

        /// <summary>Runs `mono bin/Host.exe SITE PAGE QUERY` on a fresh copy of the example and returns what it prints.</summary>
        public static string Run(string page, string query = "", Action<string> prepare = null)
        {
            string site = Path.Combine(Path.GetTempPath(), "alrezo-site-" + Guid.NewGuid().ToString("N"));
            CopyFiles(Example, site);
            CopyFiles(Path.Combine(Example, "bin"), Path.Combine(site, "bin"));
            try
            {
                if (prepare != null) prepare(site);
                using (Process runner = Mono("\"" + Path.Combine(site, "bin", "Host.exe") + "\" \"" + site + "\" " + page + " \"" + query + "\""))
                {
                    string html = runner.StandardOutput.ReadToEnd();
                    runner.WaitForExit();
                    Assert.Equal(0, runner.ExitCode);
                    return html;
                }
            }
            finally { Directory.Delete(site, true); }
        }

        /// <summary>Starts a program under mono, with its output to be read.</summary>
        public static Process Mono(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        static void CopyFiles(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
    }
}
