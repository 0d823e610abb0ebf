/*
 * Covers zip archiving, the file log and HTML documents with packed files. Each test works in a
 * fresh temporary folder that the constructor creates and Dispose deletes with its contents.
 * ReadZip opens an archive with SharpZipLib and maps each entry name to its text, so tests can
 * check both names and contents. The log test changes static log settings, so it resets them in
 * finally to keep other tests unaffected. The HTML test packs a document through a caller-given
 * serializer, then unpacks a hand-built dictionary of the same shape.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using PellaRel.Common;
using PellaRel.Common.Html;
using Xunit;

namespace PellaRel.Tests.Common
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives every test instance its own folder, so tests running side by side
        /// never share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PellaRelTests-" + Guid.NewGuid().ToString("N"));

        public FileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static Dictionary<string, string> ReadZip(string zipFileName)
        {
            // ToDictionary reads every entry eagerly, so all streams are consumed before the using
            // block disposes the ZipFile.
            using (var zip = new ZipFile(zipFileName))
                return zip.Cast<ZipEntry>().ToDictionary(e => e.Name, e => new StreamReader(zip.GetInputStream(e)).ReadToEnd());
        }

        [Fact]
        public void ZipUtils_ZipsFilesThenAddsToTheArchive()
        {
            string zipFileName = Path.Combine(dir, "out.zip");
            // The third argument is a folder inside the archive, which shows up as the logs/
            // prefix on the entry names.
            Assert.True(ZipUtils.Compress(zipFileName, new[] { Write("a.txt", "alpha"), Write("b.txt", "beta") }, "logs"));
            // Compressing into the existing archive adds c.txt next to a.txt and b.txt instead of
            // replacing them.
            Assert.True(ZipUtils.Compress(zipFileName, new[] { Write("c.txt", "gamma") }, "logs"));

            var entries = ReadZip(zipFileName);
            Assert.Equal(new[] { "logs/a.txt", "logs/b.txt", "logs/c.txt" }, entries.Keys.OrderBy(k => k));
            Assert.Equal("gamma", entries["logs/c.txt"]);

            // An empty list leaves the archive alone; a damaged archive is made anew.
            Assert.False(ZipUtils.Compress(zipFileName, new string[0]));
            File.WriteAllText(zipFileName, "not a zip");
            // After the archive is overwritten with plain text, it holds only a.txt, with no
            // folder prefix because none is passed.
            Assert.True(ZipUtils.Compress(zipFileName, new[] { Path.Combine(dir, "a.txt") }));
            Assert.Equal(new[] { "a.txt" }, ReadZip(zipFileName).Keys);
            // A missing source file with no existing archive yields false.
            Assert.False(ZipUtils.Compress(Path.Combine(dir, "new.zip"), new[] { Path.Combine(dir, "missing.txt") }));
        }

        [Fact]
        public void Log_WritesUpToItsLevelAndZipsEarlierDays()
        {
            string logDir = Path.Combine(dir, "Logs"), before = Log.LogDirectory;
            Log.SetLogDirectory(logDir);
            // Level llDebug admits Debug messages but not VERY_DETAILED ones, as the checks below
            // confirm.
            Log.Init(Log.LogLevel.llDebug, true, false, 14);
            try
            {
                Log.LogMessage("kept message", Log.LogLevel.Debug, "Unit");
                Log.LogMessage("too detailed", Log.LogLevel.VERY_DETAILED, "Unit");
                Log.LogException(new InvalidOperationException("broken thing"), Log.LogLevel.Error, "Unit");

                // Log files start with the category given to LogMessage, here Unit.
                var texts = Directory.GetFiles(logDir, "Unit_*.log").Select(File.ReadAllText).ToArray();
                Assert.Contains(texts, t => t.Contains("kept message"));
                Assert.Contains(texts, t => t.Contains("broken thing") && t.Contains("InvalidOperationException"));
                Assert.DoesNotContain(texts, t => t.Contains("too detailed"));

                // A file of an earlier day is zipped into that day's archive and removed.
                string oldFile = Path.Combine(logDir, "Unit_20200105_llDebug.log");
                File.WriteAllText(oldFile, "old day");
                // A day before it whose archive cannot be written is passed over.
                File.WriteAllText(Path.Combine(logDir, "Unit_20200104_llDebug.log"), "blocked day");
                // A folder with the archive's name blocks that archive from being written.
                Directory.CreateDirectory(Path.Combine(logDir, "2020-01-04-Unit-Log.zip"));
                Log.CheckAndZip(true, "Unit");
                // The zipping finishes after CheckAndZip returns, so the test polls up to 100
                // times at 50 ms, about five seconds, until the old file is gone.
                for (int i = 0; i < 100 && File.Exists(oldFile); i++)
                    Thread.Sleep(50);
                Thread.Sleep(200); // lets the zipping pass end before the folder is deleted
                // The archive name is built from the file's day and category, and the entry keeps
                // the log file's own name.
                Assert.Equal("old day", ReadZip(Path.Combine(logDir, "2020-01-05-Unit-Log.zip"))["Unit_20200105_llDebug.log"]);
            }
            finally
            {
                Log.SetLogDirectory(before);
                // The directory is restored to its earlier value, but the level and flags are set
                // to fixed values, since the earlier ones are not read back.
                Log.Init(Log.LogLevel.llPanic, false, false, 14);
            }
        }

        [Fact]
        public void HtmlDocument_PacksItsFilesAndCleansThemUp()
        {
            Directory.CreateDirectory(Path.Combine(dir, "page.files"));
            string html = Write("page.html", "<p>Hi</p>"), thumb = Write("page.files/t1.png", "thumb"), file = Write("page.files/f1.pdf", "file");
            // A thumbnail with no attachment to go with it is refused by the constructor.
            Assert.ThrowsAny<Exception>(() => new HtmlDocument(new[] { thumb }, new string[0], html));

            object packed = null;
            string text;
            using (var doc = new HtmlDocument(new[] { thumb }, new[] { file }, html))
            {
                Assert.Equal("<p>Hi</p>", doc.Html);
                // ToBase64 hands its packed object to the given serializer and puts
                // HTML_DOCUMENT_PREFIX before the returned text; the lambda keeps that object for
                // the unpacking step.
                text = doc.ToBase64(d => { packed = d; return "{}"; });
                Assert.Equal(HtmlDocument.HTML_DOCUMENT_PREFIX + "{}", text);
                Assert.Equal(file, doc.Attachments[0].DataFile);
            }
            // Disposing the document deleted both the HTML file and its .files folder.
            Assert.False(File.Exists(html) || Directory.Exists(Path.Combine(dir, "page.files")));

            // Unpacks what a JSON round trip gives back: byte arrays as base64, lists as List<object>.
            Func<HtmlDocumentItemDataForJson, object> asJson = i =>
            {
                IDictionary<string, object> e = new ExpandoObject();
                e["FileName"] = i.FileName;
                e["FileData"] = Convert.ToBase64String(i.FileData);
                return e;
            };
            // The packed object is a dictionary whose Html, Thumbnails and Attachments entries
            // hold HtmlDocumentItemDataForJson values.
            var source = (IDictionary<string, object>)packed;
            var copy = new HtmlDocument();
            // The deserializer ignores its text argument and returns the rebuilt dictionary, so
            // FromBase64 is tested on the data's shape alone.
            copy.FromBase64(text, json =>
            {
                IDictionary<string, object> d = new ExpandoObject();
                d["Html"] = asJson((HtmlDocumentItemDataForJson)source["Html"]);
                d["Thumbnails"] = ((List<HtmlDocumentItemDataForJson>)source["Thumbnails"]).Select(asJson).ToList();
                d["Attachments"] = ((List<HtmlDocumentItemDataForJson>)source["Attachments"]).Select(asJson).ToList();
                return d;
            });
            // Restored files are read through the paths the copy reports.
            string restored = copy.Attachments[0].DataFile;
            Assert.Equal("<p>Hi</p>", copy.Html);
            Assert.Equal("file", File.ReadAllText(restored));
            // The thumbnail is reached through the attachment it belongs to.
            Assert.Equal("thumb", File.ReadAllText(copy.Attachments[0].Thumbnail.DataFile));
            copy.Dispose();
            // Disposing the copy removes the files it unpacked.
            Assert.False(File.Exists(restored));

            var plain = new HtmlDocument();
            // Text without the prefix is kept as plain HTML and the deserializer is never called;
            // were it called, the throwing lambda would fail the test.
            plain.FromBase64("<b>plain</b>", json => throw new InvalidOperationException());
            Assert.Equal("<b>plain</b>", plain.Html);
        }
    }
}
