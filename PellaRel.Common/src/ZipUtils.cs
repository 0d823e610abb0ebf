/*
 * Writes files into a zip archive, each stored flat under its own file name inside an optional
 * subfolder. Compress builds the archive with CreateNewZip when the file is absent, or adds to it
 * with UpdateExistingZip. An existing file that is not a readable zip is deleted and rebuilt. All
 * three methods return false on an empty file list, and the two writers log any exception and
 * return false.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace PellaRel.Common
{
	public static class ZipUtils
	{
		public static bool Compress(string zipFileName, string[] sourceFileList, string subfolder = "")
		{
			if (sourceFileList.Length == 0)
			{
				return false;
			}
			if (File.Exists(zipFileName))
			{
				return UpdateExistingZip(zipFileName, sourceFileList, subfolder);
			}
			else
			{
				return CreateNewZip(zipFileName, sourceFileList, subfolder);
			}
		}

		public static bool CreateNewZip(string zipFileName, string[] sourceFileList, string subfolder = "")
		{
			if (sourceFileList.Length == 0)
			{
				return false;
			}

			try
			{
				using (FileStream fsOut = File.Create(zipFileName))
				{
					using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
					{
						zipStream.SetLevel(9); //0-9, 9 being the highest level of compression
						foreach (var sourceFile in sourceFileList)
						{
							FileInfo fi = new FileInfo(sourceFile);
							string fileName = Path.GetFileName(sourceFile);
							// Only the file name is kept, so sources with the same name in
							// different folders map to the same entry path. An empty subfolder
							// puts the entry at the archive root.
							ZipEntry entry = new ZipEntry(Path.Combine(subfolder, fileName));
							entry.DateTime = fi.LastWriteTime; // Note the zip format stores 2 second granularity
							entry.Size = fi.Length;

							zipStream.PutNextEntry(entry);

							byte[] buffer = new byte[4096];
							using (FileStream fs = File.OpenRead(sourceFile))
							{
								StreamUtils.Copy(fs, zipStream, buffer);
							}
							zipStream.CloseEntry();
						}

						zipStream.IsStreamOwner = true; // Makes the Close also Close the underlying stream
						zipStream.Finish();
						zipStream.Close();
					}
				}
			}
			catch (Exception e)
			{
				Log.LogException(e);
				return false;
			}
			return true;
		}

		public static bool UpdateExistingZip(string zipFileName, string[] sourceFileList, string subfolder = "")
		{
			if (sourceFileList.Length == 0)
			{
				return false;
			}

			try
			{
				ZipFile zipFile;
				try
				{
					// A ZipException here means the file is not a readable archive, so it is
					// replaced by a new one holding only the given files.
					zipFile = new ZipFile(zipFileName);
				}
				catch (ZipException)
				{
					File.Delete(zipFileName);
					return CreateNewZip(zipFileName, sourceFileList, subfolder);
				}
				zipFile.BeginUpdate();
				try
				{
					foreach (var sourceFile in sourceFileList)
					{
						FileInfo fi = new FileInfo(sourceFile);
						string fileName = Path.GetFileName(sourceFile);

						// The stream is not read until CommitUpdate, so it has to stay open
						// through the loop.
						FileStream fsIn = File.OpenRead(sourceFile);

						var staticFile = new CustomStaticDataSource();
						staticFile.SetStream(fsIn);
						zipFile.Add(staticFile, Path.Combine(subfolder, fileName));
					}
				}
				finally
				{
					// Both CommitUpdate & Close must be called in order to free all resources.
					zipFile.CommitUpdate();
					zipFile.IsStreamOwner = true; // Makes the Close also Close the underlying stream
					zipFile.Close();
				}
			}
			catch (Exception e)
			{
				Log.LogException(e);
				return false;
			}
			return true;
		}
	}
	/// <summary>
	/// Adapter that gives ZipFile.Add a stream to read. SetStream rewinds the stream to the start,
	/// so the stream must be seekable.
	/// </summary>
	public class CustomStaticDataSource : IStaticDataSource
	{
		private Stream _stream;

		// Implement interface
		public Stream GetSource()
		{
			return _stream;
		}

		// Call this to provide the static buffer
		public void SetStream(Stream inputStream)
		{
			_stream = inputStream;
			_stream.Position = 0;
		}
	}
}
