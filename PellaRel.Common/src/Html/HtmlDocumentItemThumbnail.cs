/*
 * Marks a data file as a thumbnail, adding nothing to its base.
 */
namespace PellaRel.Common.Html {
    public class HtmlDocumentItemThumbnail : HtmlDocumentItemData {
        public HtmlDocumentItemThumbnail(string dataFile) : base(dataFile) { }
    }
}
