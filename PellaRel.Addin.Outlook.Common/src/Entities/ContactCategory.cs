using System;
using System.Linq;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// One Outlook category of a contact; Outlook keeps them in one comma-separated string.
	/// </summary>
	public class ContactCategory
	{
		public string Name { get; set; }

		public static ContactCategory[] SplitCategories(string outlookCategories)
		{
			return (outlookCategories ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(c => c.Trim()).Where(c => c.Length > 0).Select(c => new ContactCategory { Name = c }).ToArray();
		}

		/// <summary>
		/// Null when categories is null; an empty array gives an empty string.
		/// </summary>
		public static string ConvertCategoriesToString(ContactCategory[] categories)
		{
			return categories == null ? null : string.Join(",", categories.Select(c => c.Name));
		}
	}
}
