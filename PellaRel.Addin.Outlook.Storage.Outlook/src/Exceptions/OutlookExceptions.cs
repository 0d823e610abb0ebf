/*
 * Defines the exceptions raised by the Outlook storage layer: a base type, plus two subtypes that
 * carry either the entry and store ids of an item that could not be found or the expected and
 * actual types of a fetched item.
 */
using System;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Exceptions
{
	public class OutlookStorageException : Exception
	{
		public OutlookStorageException()
		{
		}

		public OutlookStorageException(string message) : base(message)
		{
		}
	}

	public class OutlookItemNotFoundException : OutlookStorageException
	{
		public readonly string EntryId;
		public readonly string StoreEntryId;

		public OutlookItemNotFoundException(string entryId, string storeEntryId)
		{
			EntryId = entryId;
			StoreEntryId = storeEntryId;
		}
	}

	public class WrongOutlookItemTypeException : OutlookStorageException
	{
		public readonly Type ExpectedType;
		public readonly Type ActualType;

		public WrongOutlookItemTypeException(Type expectedType, Type actualType)
		{
			ExpectedType = expectedType;
			ActualType = actualType;
		}
	}
}
