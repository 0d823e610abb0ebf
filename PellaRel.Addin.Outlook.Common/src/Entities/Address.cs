/*
 * A postal address kept as five separate text parts, each null until set.
 */
namespace PellaRel.Addin.Outlook.Common.Entities
{
	public class Address
	{
		public string Street { get; set; }

		public string City { get; set; }

		public string State { get; set; }

		public string Postcode { get; set; }

		public string Country { get; set; }
	}
}
