/*
 * Reads the embedded HTML template resource as UTF-8 text, reloading it from the assembly on every
 * access to Template.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace AldaNex.Enterprise.Web.Templates
{
    public static class HtmlFormat
    {
        public static string Template
        {
            get
            {
                using (var r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("AldaNex.Enterprise.Web.Templates.HtmlFormat.htm"), Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }
    }
}
