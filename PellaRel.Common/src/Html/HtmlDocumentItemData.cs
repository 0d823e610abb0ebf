/*
 * Base for items backed by an optional data file. GetDataForJson packages the file path and its
 * bytes into a HtmlDocumentItemDataForJson, and static helpers convert between text, UTF-8 bytes
 * and Base64.
 */
using System;
using System.Text;
using System.IO;
using System.Data;

namespace PellaRel.Common.Html
{
	public abstract class HtmlDocumentItemData
	{
		#region Properties
		public string DataFile { get; private set; }
		#endregion

		#region Constructors
		public HtmlDocumentItemData(string dataFile)
		{
			this.DataFile = dataFile;
		}
		#endregion

		#region Local Data Managing Functions
		public HtmlDocumentItemDataForJson GetDataForJson()
		{
			var data = new HtmlDocumentItemDataForJson();
			// With no data file, the returned object keeps its default field values.
			if (this.DataFile != null)
			{
				data.FileName = this.DataFile;
				data.FileData = this.GetDataFileAsBytes();
			}
			return data;
		}

		public byte[] GetDataFileAsBytes()
		{
			var data = HtmlDocumentItemData.GetFileAsBytes(this.DataFile);
			return data;
		}

		public static byte[] GetFileAsBytes(string fileName)
		{
			// An empty name or a missing file yields null rather than an exception.
			var data = (!String.IsNullOrEmpty(fileName) && File.Exists(fileName)) ? File.ReadAllBytes(fileName) : null;
			return data;
		}

		public static byte[] GetTextAsBytes(string text)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
			return data;
		}

		public static string GetBytesAsText(byte[] data)
		{
			string text = System.Text.Encoding.UTF8.GetString(data);
			return text;
		}

		public static string ConvertBase64TextToString(string base64text)
		{
			if (String.IsNullOrEmpty(base64text))
			{
				return null;
			}

			string result = System.Text.Encoding.UTF8.GetString(ConvertBase64TextToByteArray(base64text));
			return result;
		}

		public static byte[] ConvertBase64TextToByteArray(string base64text)
		{
			if (String.IsNullOrEmpty(base64text))
			{
				return null;
			}

			// Malformed Base64 throws FormatException; only null or empty input returns null.
			byte[] result = Convert.FromBase64String(base64text);
			return result;
		}
		#endregion
	}
}
