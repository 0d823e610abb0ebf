/*
 * Whether a date-time value is local, UTC, or unknown (the default).
 */
namespace PellaRel.Addin.Outlook.Storage.Outlook
{
	public enum DateTimeMode
	{
		Unknown = 0,
		Local,
		UTC
	}
}
