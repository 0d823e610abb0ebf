// Plain stand-in for Microsoft Word (Microsoft.Office.Interop.Word), another host program: the
// add-in reaches it only late-bound, as the Word editor of an Outlook contact inspector, to export
// the contact's body as a web page. A document holds plain text and saves it as an HTML page; no
// layout, no embedded objects, no COM. Word.Application by ProgID is not reachable here (there is
// no COM activation), so it has no stand-in.
using System.IO;
using System.Net;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
    }

    public class WebOptions
    {
        /// <summary>Code page of a page saved as HTML; 65001 is UTF-8.</summary>
        public int Encoding { get; set; } = 65001;

        public bool OptimizeForBrowser { get; set; } = true;
    }

    /// <summary>
    /// Pictures and objects placed in the text; a plain-text document has none.
    /// </summary>
    public class InlineShapes
    {
        public int Count => 0;
    }

    public class Document
    {
        /// <summary>wdFormatHTML and wdFormatFilteredHTML, the web-page formats.</summary>
        private const int FormatHtml = 8, FormatFilteredHtml = 10;

        public Document(string text)
        {
            Text = text ?? string.Empty;
        }

        public string Text { get; set; }

        public Application Application { get; } = new Application();

        public WebOptions WebOptions { get; } = new WebOptions();

        public InlineShapes InlineShapes { get; } = new InlineShapes();

        /// <summary>
        /// Writes the text as a web page, one paragraph per line, in the code page of WebOptions;
        /// any other format gets the plain text.
        /// </summary>
        public void SaveAs2(object FileName = null, object FileFormat = null, object AddToRecentFiles = null,
            object ReadOnlyRecommended = null)
        {
            var encoding = System.Text.Encoding.GetEncoding(WebOptions.Encoding);
            var format = FileFormat == null ? 0 : (int)FileFormat;
            if (format != FormatHtml && format != FormatFilteredHtml)
            {
                File.WriteAllText((string)FileName, Text, encoding);
                return;
            }

            var html = new StringBuilder();
            html.AppendFormat("<html>\r\n<head>\r\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset={0}\">\r\n</head>\r\n<body>\r\n", encoding.WebName);
            foreach (var line in Text.Replace("\r\n", "\n").Split('\n'))
            {
                html.AppendFormat("<p>{0}</p>\r\n", WebUtility.HtmlEncode(line));
            }
            html.Append("</body>\r\n</html>\r\n");
            File.WriteAllText((string)FileName, html.ToString(), encoding);
        }
    }
}
