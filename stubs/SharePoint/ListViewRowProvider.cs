// Stand-in for a SharePoint list view web part as the provider of a row connection (IWebPartRow).
// The list is a tab-separated text file: a header row of column names, then one row per item, every
// value a string. It hands over the row whose ID column equals the request's ID query parameter,
// else the first row, and null when the list has no rows.
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class ListViewRowProvider : IWebPartRow
    {
        private readonly DataView view;

        public ListViewRowProvider(string listFile)
        {
            DataTable list = new DataTable();
            string[] lines = File.ReadAllLines(listFile);
            foreach (string column in lines[0].Split('\t')) list.Columns.Add(column);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i] != "") list.Rows.Add(lines[i].Split('\t'));
            }
            view = new DataView(list);
        }

        public PropertyDescriptorCollection Schema
        {
            get { return ((ITypedList)view).GetItemProperties(null); }
        }

        public void GetRowData(RowCallback callback)
        {
            DataRowView selected = view.Count > 0 ? view[0] : null;
            string id = HttpContext.Current.Request.QueryString["ID"];
            if (id != null && view.Table.Columns.Contains("ID"))
            {
                foreach (DataRowView row in view)
                {
                    if ((string)row["ID"] == id) selected = row;
                }
            }
            callback(selected);
        }
    }
}
