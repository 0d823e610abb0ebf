/*
 * Holds an HTML page with thumbnail and attachment files paired by index, and moves the whole set
 * through a single string. ToBase64 packs the HTML file, thumbnails and attachments into an
 * expando object and hands it to a caller-supplied serializer. It then prefixes the result with
 * HTML_DOCUMENT_PREFIX. FromBase64 reverses this, writing the HTML and item files into the temp
 * directory and rebuilding the lists. Clear is reached from FromBase64, Dispose and the finalizer;
 * it deletes the files the instance points to and empties its state.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;

namespace PellaRel.Common.Html
{
    public class HtmlDocument: IDisposable
    {
        /// <summary>
        /// Marks strings produced by ToBase64; FromBase64 treats any input without it as plain
        /// HTML.
        /// </summary>
        public const string HTML_DOCUMENT_PREFIX = "HTML_DOCUMENT:";

        /// <summary>
        /// Kept the same length and order as attachments, because Clear indexes both lists with one
        /// counter.
        /// </summary>
        List<HtmlDocumentItemThumbnail> thumbnails;
        List<HtmlDocumentItemAttachment> attachments;
        /// <summary>
        /// Path of the backing HTML file; null for documents built from a string, and Clear deletes
        /// the file it names.
        /// </summary>
        string htmlFile;
        string html;

        public IEnumerable<HtmlDocumentItemThumbnail> Thumbnails { get { return this.thumbnails; } }
        public IList<HtmlDocumentItemAttachment> Attachments { get { return this.attachments; } }
        public string Html
        {
            get
            {
                // Loaded lazily and cached: the file is read only on first access, so later edits
                // to the file are not seen unless UpdateHtml replaces the cached text. With no
                // file the result is an empty string, not null.
                if (this.html == null)
                {
                    if (!string.IsNullOrEmpty(htmlFile) && File.Exists(this.htmlFile))
                    {
                        this.html = File.ReadAllText(this.htmlFile);
                    }
                    else
                    {
                        this.html = string.Empty;
                    }
                }
                return this.html;
            }
        }

        public HtmlDocument()
            : this(null)
        { }

        /// <summary>
        /// No file backs this document, so UpdateHtml only changes the cached text and Clear
        /// deletes nothing.
        /// </summary>
        public HtmlDocument(string html)
        {
            this.html = html;
            this.thumbnails = new List<HtmlDocumentItemThumbnail>();
            this.attachments = new List<HtmlDocumentItemAttachment>();
        }

        /// <summary>
        /// Pairs thumbnailsFiles[i] with attachmentsFiles[i], building each attachment with its
        /// thumbnail. The checks throw before the lists exist, which is why Clear tolerates a null
        /// attachments list when the finalizer runs on such an object. The HTML file is only stored
        /// here and is read on first use of Html.
        /// </summary>
        public HtmlDocument(string[] thumbnailsFiles, string[] attachmentsFiles, string htmlFile)
        {
            if (thumbnailsFiles == null)
            {
                throw new Exception("thumbnailsFiles is null");
            }
            if (attachmentsFiles == null)
            {
                throw new Exception("attachmentsFiles is null");
            }
            if (string.IsNullOrEmpty(htmlFile))
            {
                throw new Exception("htmlFile is null");
            }
            if (thumbnailsFiles.Length != attachmentsFiles.Length)
            {
                throw new Exception("quantity of thumbnails and attachments is not the same");
            }

            this.thumbnails = new List<HtmlDocumentItemThumbnail>();
            this.attachments = new List<HtmlDocumentItemAttachment>();
            for(int i=0; i<thumbnailsFiles.Length; ++i)
            {
                var thumbnailFile = thumbnailsFiles[i];
                var attachmentFile = attachmentsFiles[i];
                HtmlDocumentItemThumbnail thumbnail = new HtmlDocumentItemThumbnail(thumbnailFile);
                HtmlDocumentItemAttachment attachment = new HtmlDocumentItemAttachment(attachmentFile, thumbnail);
                this.thumbnails.Add(thumbnail);
                this.attachments.Add(attachment);
            }

            this.htmlFile = htmlFile;
        }

        ~HtmlDocument()
        {
            this.Disposing();
        }

        /// <summary>
        /// The cached text always changes, but the file is rewritten only when it already exists; a
        /// missing file is not created.
        /// </summary>
        public void UpdateHtml(string html)
        {
            this.html = html;
            if (!string.IsNullOrEmpty(this.htmlFile) && File.Exists(this.htmlFile))
            {
                File.Delete(this.htmlFile);
                File.WriteAllText(this.htmlFile, html);
            }
        }

        /// <summary>
        /// The HTML part is read from the file at htmlFile, not from the cached Html text. The
        /// output is the prefix followed by whatever jsonSerializator returns, so the caller
        /// decides the format.
        /// </summary>
        public string ToBase64(Func<dynamic, string> jsonSerializator)
        {
            StringBuilder document = new StringBuilder();

            dynamic serializedDocument = new ExpandoObject();

            // Html
            HtmlDocumentItemDataForJson serializedHtmlData = new HtmlDocumentItemDataForJson();
            serializedHtmlData.FileName = htmlFile;
            serializedHtmlData.FileData = HtmlDocumentItemData.GetFileAsBytes(this.htmlFile);
            serializedDocument.Html = serializedHtmlData;

            // Thumbnails
            List<HtmlDocumentItemDataForJson> serializedThumbnails = new List<HtmlDocumentItemDataForJson>();
            // Thumbnail errors are not caught and abort the call, unlike attachment errors below.
            foreach(HtmlDocumentItemThumbnail thumbnail in thumbnails)
            {
                serializedThumbnails.Add(thumbnail.GetDataForJson());
            }
            serializedDocument.Thumbnails = serializedThumbnails;

            // Attachments
            List<HtmlDocumentItemDataForJson> serializedAttachments = new List<HtmlDocumentItemDataForJson>();
            foreach (HtmlDocumentItemAttachment attachment in attachments)
            {
                // A failing attachment is dropped, so the serialized attachments list can be
                // shorter than the thumbnails list.
                try
                {
                    serializedAttachments.Add(attachment.GetDataForJson());
                }
                catch(Exception)
                {
                    // Ignore attachment
                }
            }
            serializedDocument.Attachments = serializedAttachments;

            // This !WAY! helps to erase strings heap
            string base64HtmlDocument = jsonSerializator(serializedDocument);
            serializedDocument = null;
            GC.Collect();

            try
            {
                // The formatted string is built before the finally block runs, so clearing the
                // local there does not change the returned value.
                return string.Format("{0}{1}", HTML_DOCUMENT_PREFIX, base64HtmlDocument);
            }
            finally
            {
                // This helps to erase heap of strings
                base64HtmlDocument = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Clear runs first, so the files of the current content are deleted even if the input then
        /// fails to parse. A null input throws at StartsWith.
        /// </summary>
        public void FromBase64(string base64HtmlDocument, Func<string, dynamic> jsonDeserializator)
        {
            this.Clear();
            if (!base64HtmlDocument.StartsWith(HTML_DOCUMENT_PREFIX))
            {
                this.html = base64HtmlDocument;
                return;
            }
            var decoded = base64HtmlDocument.Substring(HTML_DOCUMENT_PREFIX.Length);
            var deserializedDocument = jsonDeserializator(decoded);

            // The deserializer must return an object whose Html has FileData and FileName, and
            // whose Thumbnails and Attachments are List<dynamic>. Other collection types become
            // null after the as casts, and the loops then throw.
            dynamic serializedHtml = deserializedDocument.Html;

            this.html = HtmlDocumentItemData.ConvertBase64TextToString(serializedHtml.FileData);
            // With an empty FileName only the text is restored: no HTML file is written and no
            // thumbnails or attachments are rebuilt.
            if (!string.IsNullOrEmpty(serializedHtml.FileName))
            {
                string htmlFileNameToUse;
                if (string.IsNullOrEmpty(serializedHtml.FileName))
                {
                    htmlFileNameToUse = "";
                }
                else
                {
                    htmlFileNameToUse = serializedHtml.FileName;
                }

                // Items go to a temp subfolder named after the last folder of the serialized path,
                // while the HTML file itself goes straight into the temp root.
                string directoryInTemp = !string.IsNullOrEmpty(htmlFileNameToUse) ? GetLocalTempDirectory(htmlFileNameToUse) : "";
                string fileName = !string.IsNullOrEmpty(htmlFileNameToUse) ? Path.GetFileName(htmlFileNameToUse) : Guid.NewGuid().ToString() + ".html"; ;
                this.htmlFile = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(this.htmlFile, this.html);

                List<dynamic> serializedThumbnails = deserializedDocument.Thumbnails as List<dynamic>;
                foreach(dynamic serializedThumbnail in serializedThumbnails)
                {
                    // Matching is by bare file name against thumbnails already added in this loop,
                    // since Clear emptied the list. A repeated name reuses that object and adds it
                    // again.
                    HtmlDocumentItemThumbnail thumbnail = this.thumbnails
                                                                .Where(t => Path.GetFileName(t.DataFile) == Path.GetFileName(serializedThumbnail.FileName))
                                                                .FirstOrDefault();
                    if (thumbnail == null)
                    {
                        // Add o new one
                        string thumbnailFile = HtmlDocumentItemDataForJson
                                                    .SaveToTempFileInLocalPath(
                                                            directoryInTemp, Path.GetFileName((string)serializedThumbnail.FileName),
                                                            HtmlDocumentItemData.ConvertBase64TextToByteArray(serializedThumbnail.FileData));
                        thumbnail = new HtmlDocumentItemThumbnail(thumbnailFile);
                    }
                    this.thumbnails.Add(thumbnail);
                }
                List<dynamic> serializedAttachments = deserializedDocument.Attachments as List<dynamic>;
                // Attachment i is paired with thumbnail i by position, so the input needs at least
                // as many thumbnails as attachments or the indexer throws.
                for(int i=0; i<serializedAttachments.Count; ++i)
                {
                    // It's impossible to find thumbnails in collection by HtmlDocumentItemData (ShowThumnails field is different)
                    dynamic serializedAttachment = serializedAttachments[i];
                    HtmlDocumentItemThumbnail thumbnail = this.thumbnails[i];

                    string attachmentFile = HtmlDocumentItemDataForJson
                                    .SaveToTempFileInLocalPath(
                                            directoryInTemp, Path.GetFileName((string)serializedAttachment.FileName),
                                            HtmlDocumentItemData.ConvertBase64TextToByteArray(serializedAttachment.FileData));
                    HtmlDocumentItemAttachment attachment = new HtmlDocumentItemAttachment(attachmentFile, thumbnail);
                    this.attachments.Add(attachment);
                }
            }
        }

        /// <summary>
        /// Suppresses the finalizer so Clear runs only once, here; Disposing swallows its
        /// exceptions.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            this.Disposing();
        }

        /// <summary>
        /// Example: for data/mail/page.html the directory is data/mail, its last segment is mail,
        /// and the result is the temp path combined with mail. A bare file name gives an empty
        /// directory name and so an empty string.
        /// </summary>
        private static string GetLocalTempDirectory(string fileName)
        {
            string directoryName = Path.GetFileName(Path.GetDirectoryName(fileName));
            if (string.IsNullOrEmpty(directoryName) || directoryName == "." || directoryName == "..")
            {
                return "";
            }
            return Path.Combine(Path.GetTempPath(), directoryName);
        }

        void Disposing()
        {
            try
            {
                this.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Deletes the HTML file and every thumbnail and attachment file, then the folder holding
        /// the first thumbnail, and resets all fields. Directory.Delete is non-recursive, so a
        /// folder that still holds other files throws. Any error stops further deletion, but the
        /// finally block still empties the state.
        /// </summary>
        void Clear()
        {
            // Attachments is null only when the three-argument constructor threw before creating
            // the lists and the finalizer then runs.
            if(this.attachments == null)
            {
                return;
            }
            // Read before the finally block empties the list, so a collection is forced only when
            // items were actually released.
            bool collect = this.attachments.Count > 0;
            try
            {
                // File.Exists returns false for a null path, so documents without a file skip
                // this.
                if (File.Exists(this.htmlFile))
                {
                    File.Delete(this.htmlFile);
                }
                string directory = string.Empty;
                for (int i = 0; i < this.thumbnails.Count; ++i)
                {
                    HtmlDocumentItemThumbnail thumbnail = this.thumbnails[i];
                    HtmlDocumentItemAttachment attachment = this.attachments[i];
                    File.Delete(thumbnail.DataFile);
                    File.Delete(attachment.DataFile);
                    if (string.IsNullOrEmpty(directory))
                    {
                        directory = Path.GetDirectoryName(thumbnail.DataFile);
                    }
                }
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.Delete(directory);
                }
            }
            catch { }
            finally
            {
                this.html = null;
                this.htmlFile = null;
                this.thumbnails.Clear();
                this.attachments.Clear();
            }
            if(collect)
            {
                GC.Collect();
            }
        }
    }
}
