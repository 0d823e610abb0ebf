/*
 * Declares, as a COM import, the members of Outlook's Application interface that this program
 * calls. TypeIdentifier with this GUID lets the runtime treat it as equivalent to the real Outlook
 * type. Because calls are dispatched by DispId, each DispId must stay as declared.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Microsoft.Office.Interop.Outlook
{
	[ComImport, Guid("00063001-0000-0000-C000-000000000046"), TypeIdentifier]
	public interface _Application
	{
		/// <summary>
		/// Entry point to the messaging namespace used for item, folder and recipient lookups.
		/// </summary>
		[DispId(0xf00b)]
		NameSpace Session
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0xf00b)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x111)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Explorer ActiveExplorer();
		/// <summary>
		/// Scope is sent as a BSTR, and the optional filter, subfolder flag and tag are sent as
		/// VARIANTs.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0xfa65)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Search AdvancedSearch([In, MarshalAs(UnmanagedType.BStr)] string Scope, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Filter, [Optional, MarshalAs(UnmanagedType.Struct), In] object SearchSubFolders, [Optional, MarshalAs(UnmanagedType.Struct), In] object Tag);

		[DispId(0xfc29)]
		TimeZones TimeZones
		{
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0xfc29)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
