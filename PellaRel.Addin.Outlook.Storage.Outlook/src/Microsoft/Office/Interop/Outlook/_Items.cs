/*
 * COM import of Outlook's item collection that can be enumerated and can create new items.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	[
		ComImport,
		DefaultMember("Item"),
		Guid("00063041-0000-0000-C000-000000000046"),
		TypeIdentifier
	]
	public interface _Items : System.Collections.IEnumerable
	{
		/// <summary>
		/// The item type is passed as a VARIANT, and the new item comes back as an untyped
		/// IDispatch object that the caller must cast.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x5f)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object Add([In, Optional, MarshalAs(UnmanagedType.Struct)] object Type);
	}
}
