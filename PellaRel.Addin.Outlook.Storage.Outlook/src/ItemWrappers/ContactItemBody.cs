/*
 * Renders the body of an Outlook contact to an HTML file in a per-user temp folder and gathers
 * image files that go with it. ExportToHtml drives SaveIntoHTMLFileWithThumbnails, which takes the
 * contact's Word editor through an inspector and saves it as HTML (falling back to converting the
 * RTF body through a separate Word instance). It then writes positioned attachments to a
 * thumbnails directory and turns OLE shapes into PNGs through the clipboard. Finally it pads the
 * attachment and thumbnail lists so that they line up. The collected lists are handed to
 * LazyHtmlDocument, with attachment paths ordered by their body position.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PellaRel.Addin.Outlook.Common.Helpers;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Common;
using PellaRel.Common.Html;
using Exception = System.Exception;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    internal class ContactItemBody : IDisposable
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Runs once per process before first use and makes sure the shared temp folder under the
        /// roaming AppData folder exists, so later saves can assume it is there.
        /// </summary>
        static ContactItemBody()
        {
          
            tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"PellaRel\Inbox Insights Outlook Plugin\Temp");
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            
        }

        private static string tempFolder;

        /// <summary>
        /// Each instance gets its own GUID, so two exports of the same or different contacts write
        /// to different HTML files inside the shared temp folder.
        /// </summary>
        private string tmpHtmlFile
        {
            get { return Path.Combine(tempFolder, id + ".html"); }
        }
        private string id;
        private ContactItem contactItem;

        public ContactItemBody(ContactItem contactItem)
        {
            id = Guid.NewGuid().ToString();
            this.contactItem = contactItem;
        }
       
        /// <summary>
        /// Only clears the reference, so any export called on this instance afterwards fails on the
        /// null contact item.
        /// </summary>
        public void Dispose()
        {
            contactItem = null;
        }

        /// <summary>
        /// Returns the HTML path, the thumbnail paths and the attachment paths sorted by attachment
        /// position. For example, positions 7 and 2 give the path for 2 first. When the thumbnails
        /// directory exists, both arrays end up the same length, because of the padding steps in
        /// SaveIntoHTMLFileWithThumbnails and AddMissedThumbnailsToHtmlFile.
        /// </summary>
        public LazyHtmlDocument ExportToHtml()
        {
            string targetFile = tmpHtmlFile;
            var positionsAndAttachmentFiles = new Dictionary<int, string>();
            var oleAttachmentsFiles = new Dictionary<int, string>();
            var thumbnailFiles = new List<string>();
            SaveIntoHTMLFileWithThumbnails(targetFile, positionsAndAttachmentFiles, oleAttachmentsFiles, thumbnailFiles);
            return new LazyHtmlDocument(targetFile, thumbnailFiles.ToArray(),
                (from p in positionsAndAttachmentFiles.OrderBy(p => p.Key) select p.Value).ToArray());
            
        }
        /// <summary>
        /// Fills the three collections passed in and writes targetFile; the caller reads them only
        /// after this returns. Work is done only when the inspector uses the Word editor, so other
        /// editor types leave targetFile unwritten and the lists empty.
        /// </summary>
        private void SaveIntoHTMLFileWithThumbnails(string targetFile, Dictionary<int, string> positionsAndAttachmentFiles,
            Dictionary<int, string> oleAttachmentsFiles, List<string> thumbnailFiles)
        {
            try
            {
                
                // GetInspector creates an inspector when the item has none open, so comparing the
                // inspector count before and after tells whether this export opened it. For
                // example, 2 before and 3 after means it is ours and must be closed.
                Inspectors inspectors = contactItem.Application.Inspectors;
                int inspectorsCount = inspectors.Count;
                Inspector inspector = contactItem.GetInspector;
                bool ownInspector = inspectors.Count > inspectorsCount;
                Marshalling.ReleaseOutlookObject(inspectors);
                
                OlEditorType editorType =  inspector.EditorType;
                try
                {
                    if (editorType == OlEditorType.olEditorWord)
                    {
                        // The Word editor is a Word document reached late-bound, so its members
                        // are called dynamically and each COM object taken from it is released in
                        // a finally block.
                        dynamic wordEditor = inspector.WordEditor;
                        try
                        {
                            dynamic inlineShapes = wordEditor.InlineShapes;
                            try
                            {
                                SaveWordEditor(wordEditor, targetFile);

                                // The thumbnails directory is derived from this instance's id and
                                // the temp folder, the same inputs AddMissedThumbnailsToHtmlFile
                                // later recovers from the HTML file name.
                                string thumbnailFilesDirectory = HtmlDocumentItemAttachment.GetThumbnailsFilesDirectory(id, tempFolder);
                                if (!Directory.Exists(thumbnailFilesDirectory))
                                {
                                    Directory.CreateDirectory(thumbnailFilesDirectory);
                                }

                                if (Directory.Exists(thumbnailFilesDirectory))
                                {
                                    // Regular positioned attachments are written to disk here. OLE
                                    // ones only get a reserved PNG path in both dictionaries, to
                                    // be filled by the clipboard step below.
                                    SaveAttachments(thumbnailFilesDirectory, positionsAndAttachmentFiles, oleAttachmentsFiles);

                                    // Handling of OLEObjects

                                    if (positionsAndAttachmentFiles.Count > 0)
                                    {
                            
                                        // Inline shapes are paired with attachments by ordinal:
                                        // shape n takes the n-th path in position order. With 3
                                        // shapes and 2 attachments, shape 3 has no path and is
                                        // skipped.
                                        int shapesCount = inlineShapes.Count;
                            
                                        string[] attachmentPaths = (from p in positionsAndAttachmentFiles.OrderBy(p => p.Key) select p.Value).ToArray();

                                        var wordApplication = wordEditor.Application;
                                        try
                                        {
                                            for (int n = 1; n <= shapesCount; n++)
                                            {
                                                dynamic inlineShape = inlineShapes[n];
                                                try
                                                {
                                                    if (n > attachmentPaths.Length)
                                                    {
                                                        continue;
                                                    }
                                  
                                                    string targetFileLocal = attachmentPaths[n - 1];

                                                    // Paths of ordinary attachments are already on disk,
                                                    // so only paths reserved for OLE objects get a
                                                    // picture taken from the shape.
                                                    if (!oleAttachmentsFiles.ContainsValue(targetFileLocal))
                                                    {
                                                        continue;
                                                    }

                                                    // CopyAsPicture works on the Word selection, so the
                                                    // shape is selected first and the application's
                                                    // selection is read after that.
                                                    inlineShape.Select();
                                                    dynamic selection = wordApplication.Selection;
                                                    try
                                                    {
                                                        bool successed = false;
                                                        try
                                                        {
                                                            // This puts the shape on the Windows clipboard as an
                                                            // image; the Clipboard calls below need the thread
                                                            // to be STA.
                                                            selection.CopyAsPicture();
                                                            successed = true;
                                                        }
                                                        catch
                                                        {
                                                            // hack
                                                            File.WriteAllText(targetFileLocal, string.Empty);
                                                        }

                                                        // When copying failed, an empty file was written
                                                        // instead, so the path still exists on disk.
                                                        if (successed)
                                                        {
                                                            if (Clipboard.ContainsImage())
                                                            {
                                                                using (Image img = Clipboard.GetImage())
                                                                {
                                                                    if (img != null)
                                                                    {
                                                                        img.Save(targetFileLocal, ImageFormat.Png);
                                                                    }
                                                                    else
                                                                    {
                                                                        File.WriteAllText(targetFileLocal, string.Empty);
                                                                    }

                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Non-image clipboard content is thrown to the
                                                                // per-shape catch, which logs it and goes on with
                                                                // the next shape, leaving that PNG path without a
                                                                // file.
                                                                throw new Exception("OLE object is not image");
                                                            }

                                                        }
                                                    }
                                                    finally
                                                    {
                                                        Marshalling.ReleaseOutlookObject(selection);
                                                        // Runs for every processed shape whether or not the
                                                        // copy worked, so the clipboard, including whatever
                                                        // the user had on it, is emptied after each one.
                                                        Clipboard.Clear();
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    log.Error(ex);
                                                }
                                                finally
                                                {
                                                    Marshalling.ReleaseOutlookObject(inlineShape);
                                                }

                                            }
                                        }
                                        finally
                                        {
                                            Marshalling.ReleaseOutlookObject(wordApplication);
                                        }

                                    }

                    

                                    // Appending missed thumbnails to the html document;

                                    foreach (
                                        string fileName in
                                            (from m in (Regex.Matches(File.ReadAllText(targetFile), @"[._]files/(?<fileName>[^""<]+?)""").Cast<Match>())
                                             select m.Groups["fileName"].Value).ToArray())
                                    {
                                        if (File.Exists(Path.Combine(thumbnailFilesDirectory, fileName)))
                                        {
                                            thumbnailFiles.Add(Path.Combine(thumbnailFilesDirectory, fileName));
                                        }

                                    }

                                    // When the HTML references more thumbnails than there are
                                    // positioned attachments, empty placeholder PNGs are added
                                    // under new keys. For example, keys {3, 7} and four thumbnails
                                    // add keys 8 and 9.
                                    while (thumbnailFiles.Count > positionsAndAttachmentFiles.Count)
                                    {
                                        // The new key is one past the largest key; with no
                                        // entries the first key is 0.
                                        int newOlePosition = positionsAndAttachmentFiles.Count > 0 ? positionsAndAttachmentFiles.Keys.Max() + 1 : 0;
                                        string newOlePath = Path.Combine(thumbnailFilesDirectory, "OLE_missed_" + Guid.NewGuid().ToString() + ".png");
                                        File.WriteAllText(newOlePath, string.Empty);
                                        positionsAndAttachmentFiles.Add(newOlePosition, newOlePath);
                                    }

                                }

                                // Runs even when the thumbnails directory could not be created. In
                                // that case the lists are still empty and nothing is appended.
                                AddMissedThumbnailsToHtmlFile(targetFile, positionsAndAttachmentFiles, thumbnailFiles);
                            }
                            finally
                            {
                                Marshalling.ReleaseOutlookObject(inlineShapes);
                            }
                        }
                        finally
                        {
                            Marshalling.ReleaseOutlookObject(wordEditor);
                        }
                    }
                }
                finally
                {
                    // An inspector opened by the export is closed with discard so the export never
                    // saves changes back to the contact; this runs even when the save failed. An
                    // inspector the user already had open is left open.
                    if (ownInspector)
                    {
                        inspector.Close(OlInspectorClose.olDiscard);
                    }
                    Marshalling.ReleaseOutlookObject(inspector);
                }
            }
            catch (OutOfMemoryException ex)
            {
                log.Error(ex);
                long tm = GC.GetTotalMemory(true);
                log.DebugFormat("OutOfMemoryException. ContactItemBody. TOTAL MEMORY: {0} Bytes", tm);
                
                throw new Exception(string.Format("OutOfMemoryException. ContactItemBody. CompanyName: '{0}'", contactItem.CompanyName), ex);
            }
            catch (Exception ex)
            {
                const string ERROR1 = @"2147467259";
                const string ERROR2 = @"The operation failed";
                const string ERROR3 = @"0xCA4A0039";
                const string ERROR4 = @"0xD287000E";
                if (!(ex.Message.Contains(ERROR1) || ex.Message.Contains(ERROR2) || ex.Message.Contains(ERROR3)
                    || ex.Message.Contains(ERROR4)) )
                {
                    if (ex is COMException)
                    {
                        int errorCode = (ex as COMException).ErrorCode; 
                    }
                }
                // Whatever the message holds, the exception is rethrown unchanged, keeping its
                // stack trace.
                throw;
            }
            finally
            {
                // Logs memory on success and on failure alike. It reads CompanyName, so it needs
                // the contact item not to have been cleared by Dispose.
                long tm = GC.GetTotalMemory(true);
                log.DebugFormat("SaveIntoHTMLFileWithThumbnails. ContactItemBody. Company = '{0}'. TOTAL MEMORY: {1} Bytes", contactItem.CompanyName, tm);
            }
        }

      
        /// <summary>
        /// Appends one image row per attachment that lacks a thumbnail, all pointing at one empty
        /// missed_thumbnail.png, and adds that path to thumbnailFiles once per row. For example, 5
        /// attachments and 3 thumbnails add 2 rows, and both lists end up with 5 entries.
        /// </summary>
        private void AddMissedThumbnailsToHtmlFile(string htmlFile, Dictionary<int, string> positionsAndAttachmentFiles,
            List<string> thumbnailFiles)
        {
            StringBuilder htmlTextBuilder = new StringBuilder(File.ReadAllText(htmlFile));

            // The file name without extension is the instance id and the folder is the temp
            // folder, so this gives the same directory the caller used.
            string thumbnailFilesDirectory = HtmlDocumentItemAttachment.GetThumbnailsFilesDirectory(System.IO.Path.GetFileNameWithoutExtension(htmlFile),
                Path.GetDirectoryName(htmlFile));
            string thumbnailFilesDirectoryName = new DirectoryInfo(thumbnailFilesDirectory).Name;

            StringBuilder trTagsBuilder = new StringBuilder();

            int missedCount = positionsAndAttachmentFiles.Values.Count - thumbnailFiles.Count;
            if (missedCount > 0)
            {
                string missedThumbnailName = @"missed_thumbnail.png";
                string missedThumbnailPath = Path.Combine(thumbnailFilesDirectory, missedThumbnailName);
                File.CreateText(missedThumbnailPath).Dispose();

                for (int i = 0; i < missedCount; i++)
                {
                    // The src is relative to the HTML file, built from the directory's own name,
                    // so it resolves beside the saved page.
                    string thumbnailPathInHtmlDoc = string.Format(@"{0}\{1}", thumbnailFilesDirectoryName, missedThumbnailName);
                    trTagsBuilder.AppendFormat(@"
                          <tr><img src=""{0}"" /></tr>
                          ", thumbnailPathInHtmlDoc);

                    thumbnailFiles.Add(missedThumbnailPath);
                }

                // StringBuilder.Replace changes every "</body>" in the text, so the table goes
                // before each closing body tag found.
                htmlTextBuilder.Replace(@"</body>", 
                    string.Format(@"
                        <table>
{0}
                        </table>
</body>
                        ", trTagsBuilder.ToString()));

                // The file is rewritten only when something is missing; otherwise the HTML stays
                // as Word saved it.
                File.WriteAllText(htmlFile, htmlTextBuilder.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the Word editor itself saved the file. After the RTF fallback it
        /// returns false, and an exception from the fallback escapes to the caller.
        /// </summary>
        private bool SaveWordEditor(dynamic wordEditor, string targetFile)
        {
            bool saved = false;
            var webOptions = wordEditor.WebOptions;
            try
            {
                webOptions.Encoding = 65001; // UTF-8
                webOptions.OptimizeForBrowser = false;
                // Format 10 is Word's filtered HTML format. UTF-8 encoding and
                // non-browser-optimized output are set on WebOptions first, because they apply to
                // this save.
                wordEditor.SaveAs2(FileName: targetFile, FileFormat: 10, AddToRecentFiles: false, ReadOnlyRecommended: true);
                saved = true;
            }
            catch (Exception ex)
            {
                log.WarnFormat(@"WARNING: contact '{0}' could not be saved via 'wordEditor.SaveAs2', because of the exception: '{1}'.", 
                    contactItem.FullNameAndCompany, ex.Message);
                // The RTF body bytes are decoded as ASCII into a string, which is then written out
                // as an .rtf file for Word to convert.
                byte[] data = contactItem.RTFBody as byte[];
                string rtfBody = new ASCIIEncoding().GetString(data);
                SaveRtfToHtml(rtfBody, targetFile);
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(webOptions);
            }
            return saved;
        }



        /// <summary>
        /// Uses the shared Word application from OutlookStorage rather than the contact's editor.
        /// The RTF goes to a file named after the target, with an .rtf extension, in the same
        /// folder.
        /// </summary>
        private void SaveRtfToHtml(string rtfText, string targetFile)
        {
            dynamic documents = OutlookStorage.WinWordApplication.Documents;
            try
            {
                string sourceFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(targetFile),
                    System.IO.Path.GetFileNameWithoutExtension(targetFile) + ".rtf");
                using (var tempStreamWriter = new StreamWriter(sourceFile, false))
                {
                    tempStreamWriter.Write(rtfText);
                    // The writer is closed before Word opens the file, so the RTF text is flushed
                    // to disk and the file is free to be read.
                    tempStreamWriter.Close();
                    try
                    {
                        dynamic document = documents.Open(sourceFile);
                        document.SaveAs2(FileName: targetFile, FileFormat: 10, AddToRecentFiles: false);
                        // The document is closed without saving after conversion, and the .rtf
                        // source is deleted even when opening or saving fails.
                        document.Close(false);
                    }
                    finally
                    {
                        if (File.Exists(sourceFile))
                        {
                            File.Delete(sourceFile);
                        }
                    }
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(documents);
            }
        }

        /// <summary>
        /// Outlook collections are 1-based, so the loop runs from 1 to Count. Each attachment is
        /// released in its own finally block, and any failure on one attachment skips it without
        /// stopping the rest.
        /// </summary>
        private void SaveAttachments(string filesDirectory, Dictionary<int, string> positionsAndAttachmentFiles, Dictionary<int, string> oleAttachmentsFiles)
        {
            var attachments = contactItem.Attachments;
            try
            {
                for (int i = 1; i <= attachments.Count; i++)
                {
                    var attachment = attachments[i];
                    try
                    {
                        // Only attachments with a position greater than zero are recorded. Because
                        // positions are dictionary keys, a second attachment at the same position
                        // throws on Add and is skipped.
                        if (attachment.Position > 0)
                        {
                            string targetFile = null;
                            // Embedded items and OLE objects cannot be saved as plain files here,
                            // so they get a fresh GUID-named PNG path and are matched to inline
                            // shapes later.
                            if ((attachment.Type == OlAttachmentType.olEmbeddeditem) || (attachment.Type == OlAttachmentType.olOLE))
                            {
                                targetFile = Path.Combine(filesDirectory,
                                    "OLE_" + Guid.NewGuid().ToString() + ".png");
                                oleAttachmentsFiles.Add(attachment.Position, targetFile);
                            }
                            else
                            {
                                // Other attachments keep their own file name, so two with the same
                                // name map to the same path in the thumbnails directory.
                                targetFile = Path.Combine(filesDirectory, attachment.FileName);
                                attachment.SaveAsFile(targetFile);
                            }

                            positionsAndAttachmentFiles.Add(attachment.Position, targetFile);
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(attachment);
                    }
                }

            }
            finally
            {
                Marshalling.ReleaseOutlookObject(attachments);
            }
        }
     
    }
}
