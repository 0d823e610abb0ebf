/*
 * Exceptions for metadata errors. MetadataException puts the source and field into its message,
 * and MetadataReferenceException fixes the text for an empty referred source. Placeholder failures
 * carry a message built by the caller.
 */
using System;

namespace PellaRel.DataService.Meta.Model.Exceptions
{
	public class MetadataException : Exception
	{
		/// <summary>
		/// E.g. ("Order", "Customer", "bad type") gives "Error in 'Order' field 'Customer': bad
		/// type".
		/// </summary>
		private static string GetErrorMessage(string sourceName, string fieldName, string message)
		{
			return string.Format("Error in '{0}' field '{1}': {2}", sourceName, fieldName, message);
		}

		public MetadataException(string sourceName, string fieldName, string message) :
			base(GetErrorMessage(sourceName, fieldName, message)) { }
	}

	public class MetadataReferenceException : MetadataException
	{
		private const string ERROR_MESSAGE = "The referred metadata source name is empty.";

		public MetadataReferenceException(string sourceName, string referenceName) :
			base(sourceName, referenceName, ERROR_MESSAGE) { }
	}

	public class SubstitutePlaceholderException : Exception
	{
		public SubstitutePlaceholderException(string message) : base(message) { }
	}
}
