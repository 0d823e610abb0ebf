/*
 * Groups three layout enums; only AnchorStyles is a bit set, so Top and Left combine to 0x5, while
 * DockStyle and AutoFitMode values are single choices.
 */
using System;
using PellaRel.Common;

namespace PellaRel.Studio.Meta {
	public class Visual {

		#region AnchorStyles Enumeration
		[Flags]
		public enum AnchorStyles 
		{
			None			= 0x0000,
			Top				= 0x0001,
			Bottom			= 0x0002,
			Left			= 0x0004,
			Right			= 0x0008,
		}
		#endregion

		#region AutoFitMode Enumeration
		public enum AutoFitMode 
		{
			None			= 0x0000,
			ResizeAll		= 0x0001,
			ExtendLast		= 0x0002,
		}
		#endregion

		#region DockStyle Enumeration
		public enum DockStyle 
		{
			None			= 0x0000,
			Top				= 0x0001,
			Bottom			= 0x0002,
			Left			= 0x0003,
			Right			= 0x0004,
			Fill			= 0x0005,
		}
		#endregion

	}

}
