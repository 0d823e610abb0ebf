/*
 * COM import of Outlook's namespace interface, matched to the real type by GUID. It exposes the
 * current user and the folder tree, and it resolves names, item entry IDs and address entry IDs
 * into Outlook objects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Microsoft.Office.Interop.Outlook
{
	[ComImport, Guid("00063002-0000-0000-C000-000000000046"), TypeIdentifier]
	public interface _NameSpace
	{
		[DispId(0x2101)]
		Recipient CurrentUser
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x2101)]
			get;
		}

		[DispId(0x2103)]
		Folders Folders
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x2103)]
			get;
		}

		/// <summary>
		/// The name is passed as a BSTR, and the returned recipient still has to be resolved by the
		/// caller.
		/// </summary>
		[DispId(0x210a)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		Recipient CreateRecipient([In, MarshalAs(UnmanagedType.BStr)] string RecipientName);

		/// <summary>
		/// The store ID is an optional VARIANT, and the item comes back as an untyped IDispatch
		/// object that the caller must cast to the expected item type.
		/// </summary>
		[DispId(0x2109)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		object GetItemFromID([In, MarshalAs(UnmanagedType.BStr)] string EntryIDItem, [In, MarshalAs(UnmanagedType.Struct), Optional] object EntryIDStore);

		[DispId(0xfb04)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		AddressEntry GetAddressEntryFromID([In, MarshalAs(UnmanagedType.BStr)] string ID);
	}
}
