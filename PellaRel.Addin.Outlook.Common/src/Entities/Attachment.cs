/*
 * A named attachment whose whole content is held as one byte array.
 */
namespace PellaRel.Addin.Outlook.Common.Entities
{
	public class Attachment
	{
		public string Name { get; set; }

		public byte[] Content { get; set; }
	}
}
