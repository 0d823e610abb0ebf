/*
 * Exception raised while merging an XML delta into its parent. It carries the override mode and
 * the clashing element's tag, identifier name and identifier value, so callers can report which
 * element conflicted.
 */
using System;

namespace PellaRel.Common
{
	public class XmlDeltaException : Exception
	{
		public readonly string OverrideMode;
		public readonly string Type;
		public readonly string Name;
		public readonly string Value;
		public XmlDeltaException(string overrideMode, string type, string name, string value, string message, Exception innerException)
			: base(message, innerException)
		{
			this.OverrideMode = overrideMode;
			this.Type = type;
			this.Name = name;
			this.Value = value;
		}
		public XmlDeltaException(string overrideMode, string type, string name, string value, string message)
			: this(overrideMode, type, name, value, message, null)
		{ }
	}
}
