/*
 * Pairs a data file with a thumbnail that must not be null, throwing an exception otherwise, and
 * finds the folder that holds thumbnail files beside an exported HTML file inside a temp folder.
 */
using System;
using System.IO;

namespace PellaRel.Common.Html {
    public class HtmlDocumentItemAttachment : HtmlDocumentItemData {
        public HtmlDocumentItemAttachment(string dataFile, HtmlDocumentItemThumbnail thumbnail) : base(dataFile) {
            if (thumbnail == null) {
                throw new Exception("thumbnail could not be null");
            }
            this.Thumbnail = thumbnail;
        }

        public HtmlDocumentItemThumbnail Thumbnail { get; private set; }

        public static string GetThumbnailsFilesDirectory(string htmlFileNameWithoutExtension, string tempFolder) {
            string filesDirectory = Path.Combine(tempFolder, string.Format("{0}.files", htmlFileNameWithoutExtension));

            // Prefers "<name>.files" under tempFolder; if that folder does not exist, it returns
            // "<name>_files" without checking whether that one exists either.
            if (!Directory.Exists(filesDirectory)) {
                filesDirectory = Path.Combine(tempFolder, string.Format("{0}_files", htmlFileNameWithoutExtension));
            }

            return filesDirectory;
        }
    }
}
