/*
 * Helpers for making file names usable and for locating a per-assembly temp folder.
 */
using System;
using System.IO;
using System.Web;
using System.Reflection;
using System.Text;
using PellaRel.Common;

namespace PellaRel.Common
{
   public static class FileUtils
   {
      public static string EscapeFileName(string fileName, char escapeChar)
      {
         // Each character that Path reports as invalid in file names is replaced by escapeChar;
         // with the default '-', a:b?.txt becomes a-b-.txt on Windows.
         StringBuilder sb = new StringBuilder(fileName);
         char[] invalidChars = Path.GetInvalidFileNameChars();

         foreach (char ch in invalidChars)
         {
            sb.Replace(ch, escapeChar);
         }

         return sb.ToString();
      }

      public static string EscapeFileName(string fileName)
      {
         return EscapeFileName(fileName, '-');
      }
      
      public static string GetTempFolder()
      {
         // The path ends in a backslash and is created if missing.
         string tempFolder =
            Path.Combine(Utils.GetUserDataPath(Assembly.GetCallingAssembly().FullName, true), @"Temp\");

         if (!Directory.Exists(tempFolder))
         {
            Directory.CreateDirectory(tempFolder);
         }

         return tempFolder;
      }

   }
}
