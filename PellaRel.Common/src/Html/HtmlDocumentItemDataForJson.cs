/*
 * Holds a file name with its bytes, and writes such data into the system temp folder, rebuilding
 * the file's directory path relative to a remote root below that folder.
 */
using System;
using System.IO;

namespace PellaRel.Common.Html {
    public class HtmlDocumentItemDataForJson {
        public string FileName { get; set; }
        public byte[] FileData { get; set; }

        public static string SaveToTempFileInLocalPath(string remoteRootDir, string remoteFileName, byte[] fileData) {
            string localFileName = string.Empty;
            
            string localRootDir = Path.GetTempPath();
            
            string fileName = Path.GetFileName(remoteFileName);
            // Replace removes every occurrence of remoteRootDir, not only a leading one; e.g. root
            // C:\Data and file C:\Data\img\a.png give "\img", which the next line trims to "img".
            string remoteDir = Path.GetDirectoryName(remoteFileName).Replace(remoteRootDir, "");

            if (remoteDir.StartsWith(@"\")) { remoteDir = remoteDir.Substring(1); }
            string localRootFull = Path.GetFullPath(localRootDir);
            if (!localRootFull.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                localRootFull += Path.DirectorySeparatorChar;
            }
            string localDir = Path.GetFullPath(Path.Combine(localRootFull, remoteDir));
            // The added separator lets a localDir equal to the temp root itself pass, while a path
            // that climbs out through ".." fails the prefix check and throws.
            if (!(localDir + Path.DirectorySeparatorChar).StartsWith(localRootFull, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("remote file name points outside the local temp folder", "remoteFileName");
            }

            if (!Directory.Exists(localDir)) {
                Directory.CreateDirectory(localDir);
            }
            localFileName = Path.Combine(localDir, fileName);

            if (fileData != null) {
                File.WriteAllBytes(localFileName, fileData);
            }
            else {
                File.WriteAllText(localFileName, "");
            }

            return localFileName;
        }
    }
}
