// Stand-in for SharePoint's farm object (Microsoft.SharePoint.Administration.SPFarm): the web part
// reads only the local farm's build version. It is a SharePoint 2016 farm's version unless the
// site's appSettings give another as "SPBuildVersion" (e.g. 16.0.10337.12109 for SharePoint 2019).
using System;
using System.Configuration;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version(ConfigurationManager.AppSettings["SPBuildVersion"] ?? "16.0.4351.1000"); }
        }
    }
}
