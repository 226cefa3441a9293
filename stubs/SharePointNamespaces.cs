// SharePoint's namespace that the web part names in a using line only; compiled with src/, it emits nothing.
namespace Microsoft.SharePoint.WebControls { }
