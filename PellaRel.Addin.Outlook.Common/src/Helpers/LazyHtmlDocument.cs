/*
 * Defers building an HtmlDocument from a target file, thumbnails and attachments until it is first
 * requested, then reuses that one instance.
 */
using log4net;
using PellaRel.Common.Html;

namespace PellaRel.Addin.Outlook.Common.Helpers
{
    public class LazyHtmlDocument
    {
        private string targetFile;
        private string[] attachmentsFiles;
        private string[] thumbnailFiles;
        private HtmlDocument htmlDocument;

        public LazyHtmlDocument(string targetFile, string[] thumbnailFiles, string[] attachmentsFiles)
        {
            this.targetFile = targetFile;
            this.attachmentsFiles = attachmentsFiles;
            this.thumbnailFiles = thumbnailFiles;
        }

        public HtmlDocument GetHtmlDocument()
        {
            if (htmlDocument == null)
            {
                // The HtmlDocument constructor takes thumbnails, attachments, then target, which
                // differs from this class's own argument order.
                htmlDocument = new HtmlDocument(thumbnailFiles, attachmentsFiles, targetFile);
            }

            return htmlDocument;
        }

        public void Dispose()
        {
            // Nothing to release if the document was never requested.
            if (htmlDocument != null)
            {
                htmlDocument.Dispose();
            }
        }
    }
}
