using System;
using System.Management;
using System.Linq;

namespace PellaRel.Common
{
	public static class PrinterUtils
	{
		private static ManagementObjectCollection GetPrinter(string printerName)
		{
			// Backslashes are doubled before quotes are escaped, so the backslash added for a
			// quote is not doubled again; null becomes empty, which matches no printer.
			string safeName = (printerName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
			// Only a printer whose name equals the given text is matched.
			string query = string.Format("SELECT * from Win32_Printer WHERE Name = '{0}'", safeName);
			var searcher = new ManagementObjectSearcher(query);
			return searcher.Get();
		}

		public static bool IsPrinterVirtual(string printerName)
		{
			using (var printers = GetPrinter(printerName))
			{
				try
				{
					// Returns on the first printer found; if none match, the loop ends and false
					// is returned.
					foreach (ManagementObject printer in printers)
					{
						PropertyData pd = printer.Properties["PortName"];
						string portName = Utils.ToString(pd.Value);
						printer.Dispose();

						return Utils.SameText(portName, "PORTPROMPT:") ||
							Utils.SameText(portName, "nul:");
					}
				}
				catch (ManagementException)
				{
				}
				catch
				{
					
				}
			}
			return false;
		}

		public static bool IsFax(string printerName)
		{
			using (var printers = GetPrinter(printerName))
			{
				try
				{
					// Same lookup as above; any WMI or other failure yields false rather than
					// throwing.
					foreach (ManagementObject printer in printers)
					{
						PropertyData pd = printer.Properties["PortName"];
						string portName = Utils.ToString(pd.Value);
						printer.Dispose();

						return Utils.SameText(portName, "SHRFAX:");
					}
				}
				catch (ManagementException)
				{
				}
				catch
				{

				}
			}
			return false;
		}
	}
}
