namespace PellaRel.Addin.Outlook.Common.Entities.Enums
{
	/// <summary>
	/// What a sync does beyond saving the item itself.
	/// </summary>
	public enum SavingOption
	{
		Keep,
		Contact,
		SaveCopy,
		SaveEntityToCRM,
		/// <summary>Only the e-mail's attachments are uploaded.</summary>
		ReplaceEmailBody,
		MarkOpportunityToUpdate,
		MarkSupportTicketToUpdate,
		MarkTaskToCreate
	}
}
