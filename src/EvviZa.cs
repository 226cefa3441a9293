/*
 * Renders a Google map inside a SharePoint web part, as an embedded iframe, a script-driven
 * interactive map or a static map image. Personalizable properties supply the address,
 * coordinates, size, zoom and a pipe-separated options string, and several query string values
 * override them. OnInit may add an IE edge-mode meta tag. OnPreRender stamps the install date and
 * asks a connected row provider for its row through GetRowData. RenderContents then checks the
 * license, resolves the address or coordinates from the row, the properties or a server-side
 * geocoding call, and writes the markup, collecting visible HTML in lit and trace output in dmp.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace AlreZo
{
    public class EvviZa : WebPart
    {
        /// <summary>
        /// Static, so one value is shared by every instance of the part in the process.
        /// RenderContents clears it when a license key is present and fills it with the
        /// remaining-days text in the 30-day evaluation case.
        /// </summary>
        public static string licenseInfo = "";
        /// <summary>
        /// Static counter incremented on each licensed render. RenderContents takes it modulo 99 to
        /// build the canvas element id and the names of the generated script functions.
        /// </summary>
        private static int mapInstanceCounter = 0;
        public enum MapTypes { roadmap, satellite, terrain, hybrid };
        protected string _Address = "";
        /// <summary>
        /// Fallback coordinates used when the part is not connected, or is connected but gets no
        /// row. They are parsed with the invariant culture, so they must use '.' as the decimal
        /// separator.
        /// </summary>
        protected string _Longitude = "8.050747", _Latitude = "47.394631";
        /// <summary>
        /// A width of 100 or less is written as a percentage in the canvas and header div styles;
        /// larger values are written as pixels. The static image always uses the raw number as
        /// pixels.
        /// </summary>
        protected int _MapWidth = 300, _MapHeight = 300, _Zoom = 1;
        protected bool _Interactive = true, _TrafficOverlay = false, _CenterMap = false, _DirectionsLink = false;
        protected MapTypes _MapType = MapTypes.roadmap;
        /// <summary>
        /// _Options holds name=value pairs separated by '|' and is parsed at the start of
        /// RenderContents.
        /// </summary>
        protected string _FieldTemplate = "", _GoogleAPIKey = "", _Options="", _LicenseKey = "";
        /// <summary>
        /// MinValue means "not yet stamped". OnPreRender replaces it on the first render, and the
        /// 30-day evaluation period is counted from that moment.
        /// </summary>
        protected DateTime _InstallDate = DateTime.MinValue;
        /// <summary>
        /// myProvider is set by SetConnectionInterface when a connection exists; myDRV is then
        /// filled by the GetRowData callback during OnPreRender.
        /// </summary>
        private IWebPartRow myProvider = null;
        private DataRowView myDRV = null;
        /// <summary>
        /// lit gathers the visible output, which is written near the end of RenderContents. dmp
        /// gathers diagnostic HTML, which is only written when the trace option is on.
        /// </summary>
        private string lit = "";
        private string dmp = "";
        /// <summary>
        /// Set in OnPreRender and read in RenderContents, so the disabled check depends on
        /// OnPreRender having run first.
        /// </summary>
        private bool isDisabled = false;
        [Personalizable, WebBrowsable(true),
         WebDisplayName("Address"), WebDescription("Enter the Street Address")]
        public string Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        [Personalizable, WebBrowsable(true),
         WebDisplayName("Longitude"), WebDescription("Enter the Map Longitude")]
        public string Longitude
        {
            get { return _Longitude; }
            set { _Longitude = value; }
        }

        [Personalizable, WebBrowsable(true),
         WebDisplayName("Latitude"), WebDescription("Enter the Map Latitude")]
        public string Latitude
        {
            get { return _Latitude; }
            set { _Latitude = value; }
        }

        /// <summary>
        /// Editor-facing width. Values of 100 or less become a percentage for the interactive
        /// canvas and the template header, while the static image uses the same number as pixels.
        /// </summary>
        [Personalizable, WebBrowsable(true),
         WebDisplayName("Map width (px)"), WebDescription("Enter the Map width in pixels")]
        public int MapWidth
        {
            get { return _MapWidth; }
            set { _MapWidth = value; }
        }

        [Personalizable, WebBrowsable(true),
         WebDisplayName("Map height (px)"), WebDescription("Enter the Map height in pixels")]
        public int MapHeight
        {
            get { return _MapHeight; }
            set { _MapHeight = value; }
        }

        /// <summary>
        /// A ?zoom= query value that parses as an integer replaces this for the current request
        /// only.
        /// </summary>
        [Personalizable, WebBrowsable(true),
         WebDisplayName("Zoom level"), WebDescription("Enter the Map Zoom Level")]
        public int Zoom
        {
            get { return _Zoom; }
            set { _Zoom = value; }
        }

        [Personalizable, WebBrowsable(true),
         WebDisplayName("Interactive Map"), WebDescription("Interactive or static Google map")]
        public bool Interactive
        {
            get { return _Interactive; }
            set { _Interactive = value; }
        }

        [Personalizable, WebBrowsable(true),
        WebDisplayName("Display Traffic Information"), WebDescription("enable/disable Google Traffic Information")]
        public bool TrafficOverlay
        {
            get { return _TrafficOverlay; }
            set { _TrafficOverlay = value; }
        }

        [Personalizable, WebBrowsable(true),
        WebDisplayName("Center Map"), WebDescription("center the map horizontally within the web part area")]
        public bool CenterMap
        {
            get { return _CenterMap; }
            set { _CenterMap = value; }
        }

        [Personalizable, WebBrowsable(true),
         WebDisplayName("Show 'Directions' Link"), WebDescription("Open Google Directions View in a new window")]
        public bool DirectionsLink
        {
            get { return _DirectionsLink; }
            set { _DirectionsLink = value; }
        }


        [Personalizable, WebBrowsable(true),
        WebDisplayName("Map Type"), WebDescription("Select a map type")]
        public MapTypes MapType
        {
            get { return _MapType; }
            set { _MapType = value; }
        }


        /// <summary>
        /// Text before an optional "/style=" marker is the template; the text after it becomes
        /// inline CSS for the header div. {Column} placeholders are filled from the connected row,
        /// any that are left over are removed, and [getdirections] marks where the directions link
        /// goes.
        /// </summary>
        [Personalizable, WebBrowsable(true),
        WebDisplayName("Field Template"), WebDescription("Enter the List columns (enclosed in curly braces) to be displayed above the map")]
        public string FieldTemplate
        {
            get { return _FieldTemplate; }
            set { _FieldTemplate = value; }
        }
        /// <summary>
        /// If this key and both of its overrides (?googlekey= and the key= option) end up empty,
        /// RenderContents falls back to the iframe embed mode.
        /// </summary>
        [Personalizable, WebBrowsable(true),
        WebDisplayName("Google API Key"), WebDescription("Enter the Google API key for this web site")]
        public string GoogleAPIKey
        {
            get { return _GoogleAPIKey; }
            set { _GoogleAPIKey = value; }
        }

        /// <summary>
        /// Recognised names are parameter, key, https, header, footer, css, directions and trace;
        /// IE10=0 is also checked as a plain substring in OnInit. Names are compared
        /// case-insensitively and unknown names are ignored.
        /// </summary>
        [Personalizable, WebBrowsable(true),
        WebDisplayName("Options"), WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }
        [Personalizable, WebBrowsable(true),
        WebDisplayName("License Key"), WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }
        /// <summary>
        /// Hidden from the tool pane but still personalizable, so the first-render stamp set in
        /// OnPreRender is stored with the part.
        /// </summary>
        [Personalizable, WebBrowsable(false),
        WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        /// <summary>
        /// Callback handed to IWebPartRow.GetRowData. The provider's row object is cast to
        /// DataRowView, so any other type throws InvalidCastException. A null row leaves myDRV
        /// null, which RenderContents treats as "connected, but no data received".
        /// </summary>
        private void GetRowData(object rowData)
        {
            myDRV = (DataRowView)rowData;
        }

        /// <summary>
        /// Offers the custom MyEditor as the part's editor part. Its ID is built from this part's
        /// ID, so several map parts on one page get distinct editor IDs.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();
            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";
            editorParts.Add(editor);
            return new EditorPartCollection(editorParts);
        }


        /// <summary>
        /// Runs before rendering. A part disabled through ?AEdisabled=1 or a title ending in
        /// "/disabled" only calls the base method.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            string ua="";
            if (Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) { base.OnInit(e); return; }       // don't do anything else when web part is disabled
            dmp += "<li><b>OnInit</b>";
            try
            {
                // If the request has no User-Agent header, ToLower throws and the catch below logs
                // the message, so no meta tag is added. A ?useragent= override replaces the value
                // without being lowercased.
                ua = HttpContext.Current.Request.UserAgent.ToLower();
                string queryUserAgent = HttpContext.Current.Request.QueryString["useragent"];
                if (!string.IsNullOrEmpty(queryUserAgent))
                {
                    ua = queryUserAgent;
                }

                dmp += "<br>UA=" + HttpUtility.HtmlEncode(ua);
                // Any user agent that does not contain "chrome/" gets the edge-mode meta tag,
                // unless the options string contains IE10=0 anywhere; that substring test is
                // case-sensitive.
                if (!ua.Contains("chrome/") && !_Options.Contains("IE10=0"))     // the typical IE signature is: Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; Trident/4.0)
                {
                    dmp += "<br>setting Edge Mode..";
                    HtmlMeta meta = new HtmlMeta();       // switch IE to highest engine mode (prevents compatibility "feature"mode)
                    meta.HttpEquiv = "X-UA-Compatible";
                    meta.Content = "IE=edge";
                    // Inserting at index 0 puts the meta tag ahead of every other control already
                    // in the page header.
                    Page.Header.Controls.AddAt(0, meta);
                }
            }
            catch (Exception ex)
            {
                dmp += "<li>UserAgent Error:" + ex.Message;

            }
            base.OnInit(e);
        }
        
        protected override void OnPreRender(EventArgs e)
        {
            // The same disabled test as in OnInit, repeated here because only this one stores its
            // result for RenderContents.
            isDisabled = Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");
            if (isDisabled) return;       // don't do anything when web part is disabled

            bool inWPmanager = false;
            try
            {
                // Only used to decide whether SetPersonalizationDirty can be called. A failure is
                // noted in lit and leaves inWPmanager false.
                WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(Page);
                inWPmanager = wpm != null;
            }
            catch (Exception ex)
            {
                lit += "Web Part Manager:" + ex.Message;
            }
            // First render: stamp the install date and, when a WebPartManager exists, mark
            // personalization dirty so the stamp is saved. Without a manager the stamp lives only
            // for this request and is taken again next time.
            if (InstallDate == DateTime.MinValue)
            {
                InstallDate = DateTime.Now;
                if (inWPmanager) SetPersonalizationDirty();
            }
            // Pulls the connected row before rendering so that RenderContents can read myDRV.
            if (myProvider != null) myProvider.GetRowData(new RowCallback(GetRowData));
        }

        /// <summary>
        /// Declares the consumer connection point named "RowProvider", which accepts any
        /// IWebPartRow provider.
        /// </summary>
        [ConnectionConsumer("RowProvider")]
        public void SetConnectionInterface(IWebPartRow provider)
        {
            myProvider = provider;
        }

        /// <summary>
        /// Does all map work. It returns early when the part is disabled or unlicensed, and each
        /// geocoding failure writes an error and returns.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (isDisabled) return;       // don't do anything when web part is disabled

            // "s" is appended to "http" in every URL built below. It is set by a secure request,
            // by any non-empty AESSL app setting, or by the https=1 option.
            string https = "";
            if (System.Web.HttpContext.Current.Request.IsSecureConnection) https = "s";
            string aessl = System.Configuration.ConfigurationSettings.AppSettings["AESSL"];
            if (!String.IsNullOrEmpty(aessl)) https = "s";

            // If empty, an empty address is rendered normally. The value "1" clears the address
            // and carries on. Any other text is written in place of the map.
            string suppressEmptyAddressError = System.Configuration.ConfigurationSettings.AppSettings["AEGC_SuppressEmptyAddressError"];

            bool trace = false;
            string css = "";
            // Key precedence runs property, then ?googlekey=, then the key= option, with the later
            // source winning.
            string GAPIKey = _GoogleAPIKey;

            if (System.Web.HttpContext.Current.Request.QueryString["googlekey"] != null)
                GAPIKey = System.Web.HttpContext.Current.Request.QueryString["googlekey"];

            string options = "", header = "", footer = "";

            // The query header is HTML-encoded here. A header= option parsed just below overwrites
            // it with the option text as written.
            if (System.Web.HttpContext.Current.Request.QueryString["header"] != null) header = HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["header"]);

            string directionsLabel = "Get Directions";

            // Each segment is split at its first '=' only. For example,
            // "parameter=libraries=places|trace=1" gives parameter → "libraries=places" and trace
            // → "1". A segment with no '=', or one that starts with '=', becomes a name with an
            // empty value. Repeated parameter entries are concatenated with nothing between them.
            foreach (string option in _Options.Split('|'))
            {
                string optionName = option;
                string optionValue = "";
                int equalsIndex = optionName.IndexOf("=");
                if (equalsIndex > 0)
                {
                    optionValue = optionName.Substring(equalsIndex + 1);
                    optionName = optionName.Substring(0, equalsIndex);
                }
                switch (optionName.ToLower())
                {
                    case "parameter": options += optionValue; break;
                    case "key": GAPIKey = optionValue; break;
                    case "https": if (optionValue == "1") { https = "s"; } break;
                    case "header": header = optionValue; break;
                    case "footer": footer = optionValue; break;
                    case "css": css = optionValue; break;
                    case "directions": directionsLabel = optionValue; break;
                    case "trace": trace = optionValue == "1"; break;
                }
                dmp += "<li>Option " + optionName + "=" + optionValue;
            }
            // The presence of any ?wp= value allows the lk license key, skips the 30-day
            // evaluation check, styles the header and shows the evaluation banner below the map
            // instead of stopping.
            bool wpConfig = (System.Web.HttpContext.Current.Request.QueryString["wp"] != null);

            // The farm's SharePoint build is compared against the license data below.
            int SPmajor = SPFarm.Local.BuildVersion.Major;
            int SPbuild = SPFarm.Local.BuildVersion.Build;

            if (trace)
            {
                dmp += "<li>SP Version=" + SPmajor + "|Build=" + SPbuild;
                dmp += "<li>https?: http" + https;
                dmp += "<li>AEGC_SuppressEmptyAddressError=" + suppressEmptyAddressError + "<br>";
            }


            // ==== License checking ========================
            string wpError = "";
            // 0 means unlicensed; the value 4 is set by both successful license paths.
            int liceval = 0;

            // Key sources in order: the property, the AESU app setting, the AEWB app setting,
            // License.txt in the Features folder, and finally ?lk= when wpConfig is set.
            string key = _LicenseKey;
            if (string.IsNullOrEmpty(key)) key = System.Configuration.ConfigurationSettings.AppSettings["AESU"];
            if (string.IsNullOrEmpty(key)) key = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            if (string.IsNullOrEmpty(key))
            {
                try
                {
                    // The mapped _layouts path is cut at its last backslash and the Features path
                    // is appended to it. For example, X:\root\_layouts becomes
                    // X:\root\Features\AlreZo\License.txt.
                    string licensePath = HttpContext.Current.Server.MapPath("~\\_layouts");
                    dmp += "<li>LicPath=" + licensePath;
                    // chop off _layouts:
                    int lix = licensePath.LastIndexOf("\\");
                    string licenseFile = licensePath.Substring(0, lix) + "\\Features\\AlreZo\\License.txt";
                    dmp += "<br>LicFile=" + licenseFile;
                    // A missing or unreadable file is only logged to dmp, and the key stays empty.
                    System.IO.StreamReader sr = new System.IO.StreamReader(licenseFile);
                    key = sr.ReadToEnd();
                    dmp += "<br>LicKey read (" + key.Length + " chars)";
                    sr.Close();
                }
                catch (Exception ex) { dmp += "<br>License File Read Error:" + ex.Message; }
            }

            if (string.IsNullOrEmpty(key))
            {
                if (wpConfig) key = System.Web.HttpContext.Current.Request.QueryString["lk"];
            }


            // The key is split on '-'. Too few segments or non-numeric segments throw, and the
            // catch reports "License Key Error". wpError starts as "Invalid License Key", so a
            // prefix or checksum mismatch keeps that text.
            if (!string.IsNullOrEmpty(key))
            {
                try
                {
                    licenseInfo = "";
                    wpError = "Invalid License Key";
                    string[] licinfo = key.Split('-');
                    // Accepts the AESU prefix only with 2 as the second segment; the AEWB prefix
                    // is accepted with any second segment.
                    if ((licinfo[0] == "AESU" && licinfo[1] == "2") || licinfo[0] == "AEWB")
                    {
                        int Xcustomer = int.Parse(licinfo[2]);
                        int Xdays = int.Parse(licinfo[3]);
                        int Xtype = int.Parse(licinfo[4]);

                        // On major version 16, builds above 10000 need the higher day threshold
                        // and other builds need the lower one. Type 11 bypasses both checks.
                        if (SPmajor == 16 && SPbuild > 10000 && Xdays < 28130 && Xtype != 11)
                        {
                            wpError = "No valid SP 2019 License Key";
                        }
                        else if (SPmajor == 16 && Xdays < 27254 && Xtype != 11)
                        {
                            wpError = "No valid SP 2016 License Key";
                        }
                        else
                        {
                            // The sixth segment must equal the sum of the customer and days
                            // segments, modulo 99.
                            int checksum = (Xcustomer + Xdays) % 99;

                            if (checksum == int.Parse(licinfo[5]))
                            {
                                // Days elapsed since a fixed reference date are compared with the
                                // days segment, so that segment works as an expiry day count.
                                DateTime zeroDate = new DateTime(1951, 10, 17);
                                TimeSpan ts = System.DateTime.Now - zeroDate;
                                int expiryDays = ts.Days;
                                if (expiryDays <= Xdays)
                                {
                                    wpError = "";              // ok
                                    liceval = 4;
                                    // Type 11 still counts as licensed; only wpError changes, to
                                    // show how many days remain.
                                    if (Xtype == 11)
                                    {
                                        wpError = "Evaluation copy:" + (Xdays - expiryDays) + " days left";
                                    }
                                }
                                else
                                {
                                    wpError = "Trial License has expired!";
                                }
                            }
                        }
                    }
                }
                catch
                {
                    wpError = "License Key Error";
                }
            }
            else if (!wpConfig)
            {
                // With no key and no wp= parameter, licensing depends on the install-date stamp.
                // For example, a stamp 10 days old gives liceval 4 and "20 days left"; more than
                // 30 days gives the expiry error.
                TimeSpan installationPeriod = System.DateTime.Now - _InstallDate;
                if (installationPeriod.Days > 30)
                {
                    wpError = "30 day Evaluation period has expired!";
                }
                else
                {
                    liceval = 4;
                    licenseInfo = "30 day Evaluation period: " + (30 - installationPeriod.Days) + " days left";
                }
            }
            // Unlicensed outside configuration mode: only the error and the evaluation notice are
            // rendered.
            if (liceval == 0 && !wpConfig)
            {
                writer.Write(wpError + "<br><b><a href='http://www.mapvendor.example/apps/page.asp?Q=5754'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2020 <a href='http://www.mapvendor.example'>NORTHWIND MAPS LTD</a>)");
                return;
            }

            // ==== License checking ========================


            mapInstanceCounter++;

            // The counter is modulo 99, so names cycle through AEGmapCanvas_0 to AEGmapCanvas_98.
            // For example, a counter value of 100 gives AEGmapCanvas_1.
            string myCanvasName = "AEGmapCanvas_" + (mapInstanceCounter%99);

            double lat = 0.0;
            double lon = 0.0;
            int addressok = 0;


            string address = _Address;

            // A ?address= query value replaces the configured address before placeholders are
            // expanded.
            if (System.Web.HttpContext.Current.Request.QueryString["address"] != null) address = System.Web.HttpContext.Current.Request.QueryString["address"];


            // ---- Check for replacable parameters from query string, e.g. "{NAME}     


            string polygon = "";

            string fieldTemplate = _FieldTemplate;

            string templateStyle = "";
            // Only the first "/style=" counts, and 7 is that marker's length. For example,
            // "{Title}/style=color:red" gives the template "{Title}" and the style "color:red".
            if (fieldTemplate.Contains("/style="))
            {
                int styleIndex = fieldTemplate.IndexOf("/style=");
                templateStyle = fieldTemplate.Substring(styleIndex + 7);
                fieldTemplate = fieldTemplate.Substring(0, styleIndex);
            }


            // Each {name} in the address is replaced by the ?name= query value. A missing value
            // inserts nothing, because concatenating null adds an empty string. For example,
            // "{city}, CH" with ?city=Bern becomes "Bern, CH". An unclosed brace ends the loop and
            // leaves the rest as it is.
            int paramStart = 0;
            do
            {
                paramStart = address.IndexOf("{", paramStart);
                if (paramStart >= 0)
                {
                    int paramEnd = address.IndexOf("}", paramStart + 1);
                    if (paramEnd <= 0) break;
                    string param = address.Substring(paramStart + 1, paramEnd - paramStart - 1);
                    string paramVal = System.Web.HttpContext.Current.Request.QueryString[param];
                    address = address.Substring(0, paramStart) + paramVal + address.Substring(paramEnd + 1);
                    paramStart += (paramVal ?? "").Length;       // go on after the value: it is not searched for placeholders
                    if (trace) lit += "<br>QS:" + HttpUtility.HtmlEncode(param + "/" + paramVal + "/" + address);           // trace
                }

            } while (paramStart >= 0);

            // --------
            if (trace) dmp += "<li>Address=" + HttpUtility.HtmlEncode(address);

            string myZoom = _Zoom.ToString();
            string zoomParam = System.Web.HttpContext.Current.Request.QueryString["zoom"];
            int zoomValue;
            // Non-numeric zoom query values are ignored, and the property value is kept.
            if (zoomParam != null && int.TryParse(zoomParam, out zoomValue)) myZoom = zoomValue.ToString();

            // myWidth will be the width style attribute for the map
            string myWidth = _MapWidth.ToString();
            // For example, 80 becomes "80%" and 300 becomes "300px".
            if (_MapWidth <= 100) myWidth += "%"; else myWidth += "px";

            // addressok 0 means not connected; 1 means a row or fallback coordinates are
            // available; 2 means connected but with nothing to show, which skips both the
            // interactive map and the static map.
            if (myProvider != null)
            {
                dmp += "<li>Webpart is connected..";
                PropertyDescriptorCollection propColl = this.myProvider.Schema;
                // A row counts only when the provider has a non-empty schema and the callback has
                // delivered a row.
                if (propColl != null && propColl.Count > 0 && this.myDRV != null)
                {
                    addressok = 1;
                    if (!string.IsNullOrEmpty(address))
                    {
                        if (trace) dmp += "<br>Address not empty (1):" + HttpUtility.HtmlEncode(address) + "<br>";
                        // When connected, the address is treated as a comma-separated list of
                        // column names. Each name is replaced by that column's value and the
                        // results are re-joined with commas. For example, "Street, City" becomes
                        // "Main St 1,Bern". The comma is added before each lookup, so an unknown
                        // column still leaves an empty slot.
                        string[] addFields = address.Split(',');
                        address = "";
                        foreach (string addFieldName in addFields)
                        {
                            try
                            {
                                if (address != "") address += ",";
                                int addFieldColumn = myDRV.Row.Table.Columns.IndexOf(addFieldName.Trim());
                                if (addFieldColumn != -1)
                                {
                                    address += myDRV.Row.ItemArray[addFieldColumn];
                                }
                                else
                                {
                                    lit += "Column '" + HttpUtility.HtmlEncode(addFieldName) + "' does not belong to list!<br/>";
                                    lit += "<b>Available columns:</b><br/>";
                                    foreach (DataColumn c in myDRV.Row.Table.Columns) lit += c.ColumnName + "<br/>";
                                }
                            }
                            catch { lit += "Column '" + HttpUtility.HtmlEncode(addFieldName) + "' cannot be accessed!<br/>"; }

                        }

                        // Prints each character code in hex so that invisible characters in the
                        // row data can be spotted.
                        if (trace)      // hex dump
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (char c in address) sb.Append(Convert.ToInt32(c).ToString("x") + " ");
                            dmp += "<br>Address:" + HttpUtility.HtmlEncode(address) + "<br>hex=" + sb.ToString() +"<br>"; 
                        }

                        // An address made only of commas and spaces counts as empty; this is the
                        // usual result when every address column is blank.
                        string addressTest = address.Replace(",", "").Replace(" ", "");
                        if (string.IsNullOrEmpty(addressTest))
                        {
                            dmp += "<br>Address is empty (1)";
                            if (!string.IsNullOrEmpty(suppressEmptyAddressError))
                            {
                                dmp += "<br>Suppressing empty address";
                                if (suppressEmptyAddressError != "1")
                                {
                                    lit += suppressEmptyAddressError;
                                    if (trace) writer.Write(dmp);
                                    writer.Write(lit);
                                    return;
                                }
                                else address = "";
                            }
                        }
                    }
                    // Schema properties are walked in step with the row's columns by position, so
                    // this relies on the schema order matching the row's column order. The index
                    // advances even when a value is null or DBNull.
                    int propColIndex = 0;
                    foreach (PropertyDescriptor prop in propColl)
                    {
                        if (myDRV.Row[propColIndex] != null && (!(myDRV.Row[propColIndex] is System.DBNull)))
                        {
                            // Using a switch in case we need more special properties.
                            switch (prop.DisplayName)
                            {
                                case "Latitude": lat = Convert.ToDouble(myDRV.Row[propColIndex]);
                                    if (trace) dmp += "<li>Lat=" + lat;
                                    break;
                                case "Longitude": lon = Convert.ToDouble(myDRV.Row[propColIndex]);
                                    if (trace) dmp += "<li>Lon=" + lon;
                                    break;
                                case "Polygon": polygon = myDRV.Row[propColIndex].ToString();
                                    break; 
                                default:
                                    if (!string.IsNullOrEmpty(fieldTemplate))
                                    {
                                        if (trace) dmp += "<br>Template=" + prop.DisplayName;
                                        string lfValue = myDRV.Row[propColIndex].ToString();
                                        if (lfValue.Contains(";#")) lfValue = lfValue.Substring(lfValue.IndexOf(";#") + 2);
                                        if (lfValue.StartsWith("http") && lfValue.Contains(","))
                                        {
                                            int commaIndex = lfValue.IndexOf(",");
                                            if (commaIndex >= 0) lfValue = lfValue.Substring(0, commaIndex);
                                        }
                                        DateTime testDate;
                                        if (DateTime.TryParse(lfValue, out testDate))
                                        {
                                            lfValue = string.Format("{0:d}",testDate);
                                        }
                                        fieldTemplate = fieldTemplate.Replace("{" + prop.DisplayName + "}", HttpUtility.HtmlEncode(lfValue));
                                    }
                                    break;
                            }
                        }
                        propColIndex++;
                    }
                    // Strips every placeholder that no column filled; an unclosed brace cuts the
                    // rest of the template. For example, "A {X} B {Y" becomes "A  B ".
                    if (!string.IsNullOrEmpty(fieldTemplate))
                    {
                        int fieldStart = -1;
                        do
                        {
                            fieldStart = fieldTemplate.IndexOf("{");
                            if (fieldStart >= 0)
                            {
                                int fieldEnd = fieldTemplate.IndexOf("}", fieldStart + 1);
                                if (fieldEnd > 0) fieldTemplate = fieldTemplate.Substring(0, fieldStart) + fieldTemplate.Substring(fieldEnd + 1);
                                else fieldTemplate = fieldTemplate.Substring(0, fieldStart);
                            }
                        } while (fieldStart >= 0);
                    }

                }
                else
                {
                    // No row arrived: the address is dropped and the property coordinates are
                    // used. If either coordinate is empty, addressok stays 2 and no map is drawn.
                    addressok = 2;
                    if (trace) dmp += "<li>Connected, but no data received"; 
                    address = "";
                    try
                    {
                        if ((!string.IsNullOrEmpty(_Latitude)) && (!string.IsNullOrEmpty(_Longitude)))
                        {
                            lat = double.Parse(_Latitude, System.Globalization.CultureInfo.InvariantCulture);
                            lon = double.Parse(_Longitude, System.Globalization.CultureInfo.InvariantCulture);
                            addressok = 1;
                        }
                    }
                    catch
                    {
                        writer.Write("Latitude or Longitude is not a valid number!<br/>");
                    }
                }
            }
            else
            {
                try
                {
                    // An empty property is treated as "0" and written back into the field.
                    // Unparsable text falls back to 47, 8 and writes a warning.
                    if (string.IsNullOrEmpty(_Latitude)) _Latitude = "0";
                    lat = double.Parse(_Latitude, System.Globalization.CultureInfo.InvariantCulture);
                    if (string.IsNullOrEmpty(_Longitude)) _Longitude = "0";
                    lon = double.Parse(_Longitude, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    lat = 47;
                    lon = 8;
                    writer.Write("Latitude or Longitude is not a valid number!<br/>");
                }
            }


            // ==== check for non-interactive mode ============
            //  ---- revert to old iframe embed mode if needed ---------
            if (string.IsNullOrEmpty(GAPIKey))
            {
                // Without an API key the map is an iframe embed of the address, whatever
                // Interactive and addressok say. Zoom comes from myZoom, the height from ?height=
                // or 360, and the width is always 100%.
                string src = "https://maps.google.com/maps?q=" + HttpUtility.UrlEncode(address) + "&ie=UTF8&iwloc=&output=embed";
                if (!string.IsNullOrEmpty(myZoom))
                {
                    src += "&z=" + myZoom;
                }

                string myHeight = "360";
                if (System.Web.HttpContext.Current.Request.QueryString["height"] != null) myHeight = HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["height"]);
                lit += "<iframe width='100%' height='" + myHeight + "' frameborder='0' style='border:0' src='" + src + "'></iframe>";
            }
            else
            if (_Interactive && addressok < 2)
            {
                string mapCode = "";

                // --- Interactive mode, so show Google Map Canvas and start a script ------
                string mtypestr = "";
                // Maps the enum to the constant names of google.maps.MapTypeId.
                switch (_MapType)
                {
                    case MapTypes.roadmap: mtypestr = "ROADMAP"; break;
                    case MapTypes.satellite: mtypestr = "SATELLITE"; break;
                    case MapTypes.terrain: mtypestr = "TERRAIN"; break;
                    case MapTypes.hybrid: mtypestr = "HYBRID"; break;
                }

                string addrLine = "http" + https + "://maps.googleapis.com/maps/api/js";

                // A parameter option replaces "v=3" entirely. For example, "v=3&libraries=places"
                // gives "...api/js?v=3&libraries=places&key=...".
                if (string.IsNullOrEmpty(options)) addrLine += "?v=3";     // mandatory
                else addrLine = addrLine + "?" + options;
                if (!string.IsNullOrEmpty(GAPIKey)) addrLine += "&key=" + HttpUtility.UrlEncode(GAPIKey);

                mapCode += "<script src='" + addrLine + "' type='text/javascript'></script>\n";
                mapCode += "<script type=\"text/javascript\">";

                // Each "??" is replaced by the canvas name at the end, so every map gets its own
                // globals. For example, GoogleMapInitialize?? becomes
                // GoogleMapInitializeAEGmapCanvas_5.
                mapCode += "var map??;\n";
                mapCode += "var geocoder??;\n";
                mapCode += "function GoogleMapInitialize??() {\n";

                // There are three modes: an empty address centres on lat/lon and adds a marker; an
                // address ending in .kml loads a KML layer; any other address is geocoded in the
                // browser.
                if (string.IsNullOrEmpty(address))
                {
                    if (trace) dmp += "<li>Address empty (2)<br>";
                    // -- only lat and lon are relevant here ----
                    string myLat = lat.ToString().Replace(",", ".");
                    string myLon = lon.ToString().Replace(",", ".");

                    mapCode += "  var latlng = new google.maps.LatLng(" + myLat + "," + myLon + ");\n";

                    mapCode += "  var myOptions = { draggable: "+(_Interactive?"true":"false")+", disableDefaultUI: "+(_Interactive?"false":"true")+", zoom: " + myZoom;
                    mapCode += ", center: latlng, mapTypeId: google.maps.MapTypeId." + mtypestr + "};\n";
                    mapCode += "  map?? = new google.maps.Map(document.getElementById('" + myCanvasName + "'), myOptions);\n";
                }
                else if (address.EndsWith(".kml"))          // KML file mode
                {
                    if (!address.StartsWith("http", StringComparison.OrdinalIgnoreCase)) address = "http" + https + "://" + HttpContext.Current.Request.ServerVariables["HTTP_HOST"] + "/" + address;
                    if (trace) dmp += "<li>KML link:" + HttpUtility.HtmlEncode(address) + "<br>";
                    string myLat = lat.ToString().Replace(",", ".");
                    string myLon = lon.ToString().Replace(",", ".");

                    mapCode += "  var latlng = new google.maps.LatLng(" + myLat + "," + myLon + ");\n";

                    mapCode += "  var myOptions = { draggable: "+(_Interactive?"true":"false")+", disableDefaultUI: "+(_Interactive?"false":"true")+", zoom: " + myZoom;
                    mapCode += ", center: latlng, mapTypeId: google.maps.MapTypeId." + mtypestr + "};\n";
                    mapCode += "  map?? = new google.maps.Map(document.getElementById('" + myCanvasName + "'), myOptions);\n";

                    // JavaScriptStringEncode escapes quotes and backslashes so that the URL stays
                    // inside the single-quoted script literal.
                    mapCode += "  var ctaLayer = new google.maps.KmlLayer('" + HttpUtility.JavaScriptStringEncode(address) + "');\n";
                    mapCode += "  ctaLayer.setMap(map??);\n";
                }

                else   // here we addd the address semantic into the script
                {
                    if (trace) dmp += "<li>Address not empty (2):" + HttpUtility.HtmlEncode(address);
                    mapCode += "  geocoder?? = new google.maps.Geocoder()\n";
                    // The map is created at 0,0, and the geocoder callback later re-centres it on
                    // the result.
                    mapCode += "  var latlng = new google.maps.LatLng(0,0);\n";    // this is fake!

                    mapCode += "  var myOptions = { draggable: "+(_Interactive?"true":"false")+", disableDefaultUI: "+(_Interactive?"false":"true")+", zoom: " + myZoom;
                    mapCode += ", center: latlng, mapTypeId: google.maps.MapTypeId." + mtypestr + "};\n";
                    mapCode += "  map?? = new google.maps.Map(document.getElementById('" + myCanvasName + "'), myOptions);\n";
                    mapCode += "  codeAddress??('" + HttpUtility.JavaScriptStringEncode(address) + "');\n";              // connecting the Data from webpart fields to the script during the page is rendered
                }

                if (_TrafficOverlay)
                {
                    if (trace) dmp += "<li>TrafficOverlay<br>";
                    mapCode += "  var trafficLayer = new google.maps.TrafficLayer();\n";
                    mapCode += "  trafficLayer.setMap(map??);\n";
                }

                if (!string.IsNullOrEmpty(polygon))
                {
                    if (trace) dmp += "<li>Polygon";
                    // Polygon text such as "47.1,8.2;47.3,8.4" becomes one LatLng per
                    // ';'-separated point. The points are drawn as an open red polyline.
                    mapCode += "  var polyCoordinates?? = [\n";

                    string[] polyPoints = polygon.Split(';');
                    for (int pp = 0; pp < polyPoints.Length; pp++)
                    {
                        // only numbers go into the script: a coordinate that is none is NaN
                        string[] polyLatLng = polyPoints[pp].Split(',');
                        for (int cc = 0; cc < polyLatLng.Length; cc++)
                        {
                            double coordinate;
                            if (!double.TryParse(polyLatLng[cc], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out coordinate)) coordinate = double.NaN;
                            polyLatLng[cc] = coordinate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        mapCode += "  new google.maps.LatLng(" + string.Join(",", polyLatLng) + ")";
                        if (pp < polyPoints.Length - 1) mapCode += ",";
                        mapCode += "\n";
                    }
                    mapCode += "  ];\n";
                    mapCode += "  var polyPath?? = new google.maps.Polyline({\n";
                    mapCode += "        path: polyCoordinates??,\n";
                    mapCode += "        strokeColor: \"#FF0000\",\n";
                    mapCode += "        strokeOpacity: 1.0,\n";
                    mapCode += "        strokeWeight: 2\n";
                    mapCode += "      });\n";

                    mapCode += "  polyPath??.setMap(map??);\n";
                }

                // The coordinate-only mode needs its own marker; geocoded addresses get theirs in
                // the codeAddress callback.
                if (string.IsNullOrEmpty(address))
                {
                    mapCode += "  var marker = new google.maps.Marker({ position: latlng, map: map??, title: ''});\n";
                }

                // close the function GoogleMapInitialize();
                mapCode += "}\n";

                // Emitted in every interactive mode but only called in geocode mode. The geocoder
                // guard skips the call when no geocoder was created, and a failed lookup shows a
                // browser alert.
                mapCode += "function codeAddress??(address) {\n";
                mapCode += "  if (geocoder??) {\n";
                mapCode += "    geocoder??.geocode( { 'address': address},\n";
                mapCode += "      function(results, status) {\n";
                mapCode += "        if (status == google.maps.GeocoderStatus.OK) {\n";
                mapCode += "          map??.setCenter(results[0].geometry.location);\n";
                mapCode += "          var marker = new google.maps.Marker({map: map??, position: results[0].geometry.location});\n";
                mapCode += "        } else {\n";
                mapCode += "          alert(address + ' not found for the following reason: ' + status);\n";
                mapCode += "        }\n";
                mapCode += "      }\n";
                mapCode += "    )\n";
                mapCode += "  }\n";
                mapCode += "}\n";

                mapCode += "</script>\n";
                

                // Applied once over the whole script block, so every "??" above, including those
                // inside the polygon and traffic code, receives the same canvas name.
                mapCode = mapCode.Replace("??", myCanvasName);

                // The script goes to the writer immediately, while lit (canvas, header, template)
                // is written later, so these script tags come first in the part's HTML.
                writer.Write(mapCode);           // Rendering the Script and canvas into the HTML

                // The startup script calls the initializer after the page markup, so the canvas
                // div written through lit already exists. The per-canvas key stops a second
                // registration within the same page.
                if (!Page.ClientScript.IsStartupScriptRegistered("GMapInit" + myCanvasName))
                {
                    Page.ClientScript.RegisterStartupScript(typeof(string), "GMapInit" + myCanvasName, "GoogleMapInitialize" + myCanvasName + "();"
                , true);
                }
                lit += "<style>.gmnoprint {height:0px}</style>";        // hide google image in map
                // The canvas takes myWidth (px or %) but always takes the height in pixels.
                lit += "<div id=\"" + myCanvasName + "\" style=\"width:" + myWidth + "; height:" + _MapHeight + "px\"></div>";
            }
            else                        // refac 2015-02: added addressok test for non-empty address
            {
                // Static mode geocodes non-empty addresses on the server first. When the address
                // is empty, the current lat/lon are used directly.
                if (!string.IsNullOrEmpty(address) && addressok < 2)
                {
                    // --- No Interactive mode, so show a static Google Map image via geocoding --
                    //     need to use the geocoding API to find the lat and lon first            
                    string xml = "";

                    if (trace) dmp += "<li>Not interactive mode<br>";

                    // First, use geocoding service to get the lat and lon of the current address
                    try
                    {
                        // Any network failure writes the error and returns, so nothing collected
                        // in lit is rendered.
                        WebRequest request = WebRequest.Create("http" + https + "://maps.googleapis.com/maps/api/geocode/xml?address=" +
                            Uri.EscapeDataString(address) + "&sensor=false");
                        WebResponse response = request.GetResponse();
                        System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream());
                        xml = sr.ReadToEnd();
                        sr.Close(); response.Close();
                    }
                    catch (Exception ex)
                    {
                        writer.Write("Error accessing the Google Geocoding service:" + ex.Message);
                        return;
                    }

                    // Second, parse the data, extract the lat and lon, then finally, show the picture map using the static map API
                    try
                    {
                        dmp = dmp + "<hr>" + xml;
                        // The XML is read by plain string search, taking the text between the
                        // first <status>, <lat> and <lng> tags. A missing tag makes IndexOf return
                        // -1, Substring throws, and the catch below reports it.
                        int i1 = xml.IndexOf("<status>");
                        int i2 = xml.IndexOf("</status>");
                        string stat = xml.Substring(i1 + 8, i2 - i1 - 8);
                        dmp += "<br>Status=" + stat;
                        if (stat == "OK")
                        {
                            i1 = xml.IndexOf("<lat>");
                            i2 = xml.IndexOf("</lat>");
                            string sLat = xml.Substring(i1 + 5, i2 - i1 - 5);
                            lat = double.Parse(sLat, System.Globalization.CultureInfo.InvariantCulture);
                            dmp += "<br>Lat=" + lat;

                            i1 = xml.IndexOf("<lng>");
                            i2 = xml.IndexOf("</lng>");
                            string sLon = xml.Substring(i1 + 5, i2 - i1 - 5);
                            lon = double.Parse(sLon, System.Globalization.CultureInfo.InvariantCulture);
                            dmp += "<br>Lon=" + lon;
                        }
                        else
                        {
                            // A non-OK status leaves lat/lon at their earlier values, and the
                            // image below is still built from them.
                            lit += "<br>Google Geocoding Error: " + stat;
                        }
                    }
                    catch (Exception ex)
                    {
                        writer.Write("<br>Error processing Google Geocoding data:" + ex.Message);
                        return;
                    }
                }
                if (addressok < 2)
                {
                    // We have now the lat and lon from the address either specified in the web part property
                    // or from the geocoding service
                    // Now, we can generate the static map image and the link to the geoogle maps page
                    string myLat = lat.ToString().Replace(",", ".");
                    string myLon = lon.ToString().Replace(",", ".");
                    lit += "<a href='http" + https + "://maps.google.com/maps?q=" + myLat + "," + myLon + "' title='go to maps.google.com..' target=_blank>";
                    lit += "<img src='http" + https + "://maps.googleapis.com/maps/api/staticmap";
                    lit += "?center=" + myLat + "," + myLon;
                    // The size uses the raw width and height as pixels even when the canvas would
                    // use a percentage.
                    lit += "&zoom=" + myZoom + "&size=" + this._MapWidth + "x" + this._MapHeight;
                    lit += "&markers=color:red|label:.|" + myLat + "," + myLon;
                    // The enum names are already lowercase, so the static API receives roadmap,
                    // satellite, terrain or hybrid.
                    lit += "&maptype=" + _MapType;                    
                    if (!string.IsNullOrEmpty(GAPIKey)) lit += "&key=" + HttpUtility.UrlEncode(GAPIKey);
                    lit += "&sensor=false' border=0 vspace=1 hspace=3 /></a>";
                }

            }
            if (_DirectionsLink)
            {
                // Show a hyperlink for the directions as popup window
                string directionsURL="http://maps.google.com/maps?f=d";
                // The link targets the address if there is one, otherwise the lat/lon. It opens in
                // a fixed-size popup window.
                if (!string.IsNullOrEmpty(address)) directionsURL += "&daddr=" + HttpUtility.UrlEncode(address);
                else directionsURL += "&ll=" + lat.ToString().Replace(",", ".") + "," + lon.ToString().Replace(",", ".");
                string directions = "<a class=AEGMdirlink href='javascript:' onClick=\"javascript:window.open('"+ directionsURL +"','Directions','toolbar,scrollbars,resizable,menubar,width=790,height=580,top=20,left=20')\">" + directionsLabel + "</a>";
                // The link replaces every [getdirections] token in the template; without that
                // token it is appended below the map.
                if (fieldTemplate.Contains("[getdirections]")) fieldTemplate = fieldTemplate.Replace("[getdirections]", directions);
                else lit += "<br/>" + directions;
            }
            if (!string.IsNullOrEmpty(fieldTemplate))
            {
                // Outside a connection the template was never processed, so any {placeholders}
                // appear as literal text here. The template sits above the map, uses the map's
                // width and adds the /style= CSS.
                lit = "<div class=AEGMHeader style='width:" + myWidth + ";" + templateStyle + "'>" + fieldTemplate + "</div>" + lit;
            }
            if (!String.IsNullOrEmpty(header))
            {
                // In configuration mode the header gets a large heading style; otherwise it is
                // inserted as given.
                if (wpConfig) header = "<div style='text-align:left;font-size:24px;color:#333;font-weight:100;font-family:Segoe UI;margin-bottom:5px'>" + header + "</div>";
                lit = header + lit;
            }
            if (!String.IsNullOrEmpty(footer))
            {
                lit += footer;
            }
            // Wraps header, template, map and footer together, so the whole block is centred.
            if (_CenterMap) lit = "<div style='width:100%; text-align:center'><center>" + lit + "</center></div>";
            // -------- see output --------
            writer.Write(lit);
            // In configuration mode without a license, rendering continues and this banner is
            // shown under the map.
            if (wpConfig && liceval == 0) writer.Write("<div style='font-size:12px;line-height:17px;box-sizing:border-box;width:100%;background:#eee;padding:8px'><a href='http://www.mapvendor.example/apps/page.asp?Q=5754'><font color=#c00>Evaluation Version</font></a><br>&copy; 2020 <a href='http://www.mapvendor.example'>NORTHWIND MAPS LTD</a></div>");
            if (!string.IsNullOrEmpty(css))
            {
                writer.Write("<style>" + css + "</style>");
            }
            // The trace list is written last, after all visible output.
            if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");


        }
    }
}
