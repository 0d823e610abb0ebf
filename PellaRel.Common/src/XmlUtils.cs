/*
 * Merges and diffs trees of XmlItem elements. GetMerge applies a delta tree onto a parent
 * ("prima") tree, and GetDelta computes the delta that turns prima into a given merged tree. Both
 * pair child elements by tag name plus an identifier attribute chosen through
 * ElementIdentifierNames rules, using GetElementIdentifier and GetSameItem. GetMerge steers each
 * pair by its OverrideMode attribute and collects child-level failures into caller-supplied lists
 * instead of aborting. Small helpers escape and indent text for writing XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PellaRel.Common
{
	public static class XmlUtils
	{
		public const string EndOfLine = "\r\n";

		/// <summary>
		/// List of exceptions for any cases, when resulting XML data is merged with mistakes..
		/// <para>Eg.</para> Same element (tag and identifier) is defined in parent and delta variant of the tag.
		/// </summary>
		public static List<XmlDeltaException> DeltaExceptions
		{
			get { return deltaExceptions; }
		}

		public static List<string> Errors
		{
			get { return errors; }
		}

		public static string UnEscapeValue(string value)
		{
			// The ampersand is restored last, so "&amp;lt;" becomes "&lt;" and not "<".
			var result = new StringBuilder(value)
				.Replace("&quot;", "\"")
				.Replace("&lt;", "<")
				.Replace("&gt;", ">")
				.Replace("&amp;", "&");
			return result.ToString();
		}

		public static string EscapeAttributeValue(string value)
		{
			// The ampersand is escaped first so the entities added by later replacements are not
			// escaped again: "a<b" becomes "a&lt;b", not "a&amp;lt;b".
			var result = new StringBuilder(value)
				.Replace("&", "&amp;")
				.Replace("\"", "&quot;")
				.Replace("<", "&lt;")
				.Replace(">", "&gt;");
			return result.ToString();
		}

		public static string EscapeElementValue(string value)
		{
			// Same as attribute escaping, but leaves double quotes as they are, since they need no
			// escaping in element text.
			var result = new StringBuilder(value)
				.Replace("&", "&amp;")
				.Replace("<", "&lt;")
				.Replace(">", "&gt;");
			return result.ToString();
		}

		public static string IndentText(string text, string indentChars)
		{
			// Every line-break form is first normalised to a single \n and then expanded to CRLF
			// plus the indent, so every line, including the first, is indented. Example: text
			// "a\r\nb" with a two-space indent becomes two spaces, a, CRLF, two spaces, b. A
			// trailing line break leaves a trailing indent.
			var sb = new StringBuilder(indentChars);
			var result = sb.Append(text)
				.Replace(EndOfLine, "\n")
				.Replace("\r", "\n")
				.Replace("\n", EndOfLine + indentChars).ToString();
			return result;
		}

		public static string RemoveTextIndentFromValue(string text, params string[] additionalSeparators)
		{
			if (text == null)
			{
				return null;
			}
			// Splits on CRLF, LF, CR and any extra separators, dropping empty lines, then passes
			// the lines to Utils.RemoveTextIndent and trims its result.
			text = Utils.RemoveTextIndent(text.Split((new[] { EndOfLine, "\n", "\r" }).Union(additionalSeparators).ToArray(), StringSplitOptions.RemoveEmptyEntries));
			return text.Trim();
		}

		/// <summary>
		/// Returns the identifier already cached on the item, if set. Otherwise it takes the first
		/// rule whose TagName equals the item name or is empty, tries that rule's attribute names
		/// in order, and caches the first attribute found. The break means only that first matching
		/// rule is consulted, so a wildcard rule placed before a tag-specific one hides it. Null
		/// means the item has no identifier.
		/// </summary>
		public static NameValue GetElementIdentifier(XmlItem item, ref ElementIdentifierNames[] identifierNames)
		{
			if (!Utils.IsEmpty(item.Identifier))
				return item.Identifier;
			foreach (var elementId in identifierNames)
			{
				if (Utils.SameText(elementId.TagName, item.Name) || Utils.IsEmpty(elementId.TagName))
				{
					foreach (var names in elementId.AttributeNames)
					{
						foreach (NameValue attr in item.Attributes)
						{
							if (Utils.SameText(attr.Name, names))
							{
								item.Identifier = attr;
								return attr;
							}
						}
					}
					break;
				}
			}
			return null;
		}

		/// <summary>
		/// With an identifier, returns the first same-named item whose identifier has the same name
		/// and value. Without one, returns the first same-named item that has no identifier, so
		/// unidentified elements pair only with unidentified ones. Scanning caches identifiers on
		/// the scanned items as a side effect.
		/// </summary>
		public static XmlItem GetSameItem(System.Collections.ArrayList items, string name, NameValue identifier, ref ElementIdentifierNames[] identifierNames)
		{
			if (!Utils.IsEmpty(identifier))
			{
				foreach (XmlItem otherItem in items)
				{
					if (Utils.SameText(otherItem.Name, name))
					{
						NameValue itemIdValue = GetElementIdentifier(otherItem, ref identifierNames);
						if (!Utils.IsEmpty(itemIdValue)
							&& Utils.SameText(itemIdValue.Name, identifier.Name)
							&& Utils.SameText(itemIdValue.Value, identifier.Value)
						)
							return otherItem;
					}
				}
			}
			else
			{
				foreach (XmlItem otherItem in items)
				{
					if (Utils.SameText(otherItem.Name, name))
					{
						NameValue itemIdValue = GetElementIdentifier(otherItem, ref identifierNames);
						if (Utils.IsEmpty(itemIdValue))
							return otherItem;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Combines prima with delta under overrideMode. Both must share the tag name and
		/// identifier; a missing identifier compares as empty. Append and Remove are handled by the
		/// caller while walking children, so reaching this level with them throws. Replace returns
		/// a copy of delta, Inherit merges attributes, children and value as below, and any other
		/// mode throws.
		/// </summary>
		public static XmlItem GetMerge(XmlItem prima, XmlItem delta, string overrideMode, ref ElementIdentifierNames[] identifierNames, List<XmlDeltaException> mergeDeltaExceptions, List<string> mergeErrors)
		{
			if (!Utils.SameText(prima.Name, delta.Name))
			{
				throw new Exception(string.Format("Cannot merge tags with different names!" + Environment.NewLine + "Prima: '{0}'." + Environment.NewLine + "Delta: '{1}'.", prima.Name, delta.Name));
			}
			NameValue primaId = GetElementIdentifier(prima, ref identifierNames);
			NameValue deltaId = GetElementIdentifier(delta, ref identifierNames);
			if (Utils.IsEmpty(primaId))
			{
				primaId = new NameValue("", "");
			}
			if (Utils.IsEmpty(deltaId))
			{
				deltaId = new NameValue("", "");
			}
			if (!Utils.SameText(primaId.Name, deltaId.Name) || !Utils.SameText(primaId.Value, deltaId.Value))
			{
				throw new Exception(string.Format("Cannot merge elements with different identifiers!" + Environment.NewLine + "Prima: '{0}'." + Environment.NewLine + "Delta: '{1}'.", prima.GetClone(false, false).Render(), delta.GetClone(false, false).Render()));
			}
			if (Utils.SameText(overrideMode, OverrideMode.Append) || Utils.SameText(overrideMode, OverrideMode.Remove))
			{
				throw new Exception(string.Format("Wrong override mode on this level!" + Environment.NewLine + "OverrideMode: '{0}'.", overrideMode));
			}
			if (Utils.SameText(overrideMode, OverrideMode.Replace))
			{
				return delta.GetClone();
			}
			if (!Utils.SameText(overrideMode, OverrideMode.Inherit))
			{
				throw new Exception(string.Format("Unknown override mode!" + Environment.NewLine + "OverrideMode: '{0}'.", overrideMode));
			}
			XmlItem resultItem = new XmlItem(delta.Name);
			// Prima's attributes are set first, so a delta attribute with the same name overwrites
			// them.
			foreach (NameValue attr in prima.Attributes)
			{
				resultItem.SetAttribute(attr.Name, attr.Value);
			}
			foreach (NameValue attr in delta.Attributes)
			{
				resultItem.SetAttribute(attr.Name, attr.Value);
			}
			// First pass walks prima's children. Unmatched ones are copied unchanged. Matched ones
			// are merged with their delta counterpart under that delta child's own OverrideMode,
			// or under the current mode if it has none.
			foreach (XmlItem primaChildItem in prima.ChildItems)
			{
				NameValue itemId = GetElementIdentifier(primaChildItem, ref identifierNames);
				XmlItem sameMergeItem = GetSameItem(delta.ChildItems, primaChildItem.Name, itemId, ref identifierNames);
				if (Utils.IsEmpty(sameMergeItem))
				{
					resultItem.Add(primaChildItem.GetClone());
				}
				else
				{
					string newOverrideMode = sameMergeItem.GetAttribute(XmlUtils.AttributeNames.OverrideMode, overrideMode);
					try
					{
						// Append on an element that prima already has is a conflict and is
						// recorded as an XmlDeltaException.
						if (Utils.SameText(newOverrideMode, OverrideMode.Append))
						{
							throw new XmlDeltaException(
													newOverrideMode, primaChildItem.Name, itemId.Name, itemId.Value,
													string.Format("Conflicted elements are found!" + Environment.NewLine + "Delta contains element with '{0}' override mode." + Environment.NewLine + "But the same element is already defined by parent." + Environment.NewLine + "Element.Type: '{1}'." + Environment.NewLine + "Element.Identifier: '{2} = {3}'.", newOverrideMode, primaChildItem.Name, itemId.Name, itemId.Value)
							);
						}
						if (Utils.SameText(newOverrideMode, OverrideMode.Remove))
						{
							// Remove drops the prima child from the result.
							continue;
						}
						XmlItem childMergeItem = GetMerge(primaChildItem, sameMergeItem, newOverrideMode, ref identifierNames, mergeDeltaExceptions, mergeErrors);
						if (!childMergeItem.IsEmpty)
							resultItem.Add(childMergeItem);
					}
					catch (XmlDeltaException e)
					{
						// The error is recorded and logged, and the loop moves on to the next
						// child, so one bad element leaves the rest of the merge intact.
						mergeDeltaExceptions.Add(e);
						mergeErrors.Add(e.Message);
						Log.LogException(e, "");
					}
					catch (Exception e)
					{
						mergeErrors.Add(e.Message);
						Log.LogException(e, "");
					}
				}
			}
			// Second pass adds delta children that have no prima counterpart; matched ones were
			// handled above. Remove is ignored here because there is nothing to remove. Inherit on
			// an identified element is reported because there is no parent element to inherit
			// from.
			foreach (XmlItem deltaChildItem in delta.ChildItems)
			{
				NameValue itemId = GetElementIdentifier(deltaChildItem, ref identifierNames);
				XmlItem sameMergeItem = GetSameItem(prima.ChildItems, deltaChildItem.Name, itemId, ref identifierNames);
				if (Utils.IsEmpty(sameMergeItem))
				{
					string newOverrideMode = deltaChildItem.GetAttribute(XmlUtils.AttributeNames.OverrideMode, overrideMode);
					if (Utils.SameText(newOverrideMode, OverrideMode.Remove))
					{
						//do nothing
					}
					else
					{
						try
						{
							if (Utils.SameText(newOverrideMode, OverrideMode.Inherit) && !Utils.IsEmpty(itemId))
							{
								throw new XmlDeltaException(
														newOverrideMode, deltaChildItem.Name, itemId.Name, itemId.Value,
														string.Format("Parent element is not found!" + Environment.NewLine + "Delta contains element with '{0}' override mode." + Environment.NewLine + "But there is no proper element defined by parent." + Environment.NewLine + "Element.Type: '{1}'." + Environment.NewLine + "Element.Identifier: '{2} = {3}'.", newOverrideMode, deltaChildItem.Name, itemId.Name, itemId.Value)
								);
							}
							XmlItem childDeltaItem = deltaChildItem.GetCloneWithoutRemoved();
							if (!Utils.IsNull(childDeltaItem))
							{
								resultItem.Add(childDeltaItem);
							}
						}
						catch (XmlDeltaException e)
						{
							mergeDeltaExceptions.Add(e);
							mergeErrors.Add(e.Message);
							Log.LogException(e, "");
						}
						catch (Exception e)
						{
							mergeErrors.Add(e.Message);
							Log.LogException(e, "");
						}
					}
				}
			}
			// A non-empty delta value wins, except under a Properties tag, where key/value lines
			// are merged. Otherwise prima's value is kept.
			if (!Utils.IsEmpty(delta.Value))
			{
				if (Utils.SameText(prima.Name, "Properties"))
				{
					resultItem.Value = GetPropertiesMerge(prima.Value, delta.Value);
				}
				else
				{
					resultItem.Value = delta.Value;
				}
			}
			else
			{
				resultItem.Value = prima.Value;
			}
			return resultItem;
		}

		/// <summary>
		/// Computes what must be applied to prima to get merge. Names and identifiers must match,
		/// as in GetMerge. Only attributes whose value differs from prima are kept. Attributes that
		/// prima has but merge lacks are not carried, since GetMerge keeps prima's attributes
		/// anyway.
		/// </summary>
		public static XmlItem GetDelta(XmlItem prima, XmlItem merge, ref ElementIdentifierNames[] identifierNames)
		{
			if (!Utils.SameText(prima.Name, merge.Name))
			{
				throw new Exception(string.Format("Cannot compare tags with different names!" + Environment.NewLine + "Prima: '{0}'." + Environment.NewLine + "Merge: '{1}'.", prima.Name, merge.Name));
			}
			NameValue primaId = GetElementIdentifier(prima, ref identifierNames);
			NameValue mergeId = GetElementIdentifier(merge, ref identifierNames);
			if (Utils.IsEmpty(primaId))
			{
				primaId = new NameValue("", "");
			}
			if (Utils.IsEmpty(mergeId))
			{
				mergeId = new NameValue("", "");
			}
			if (!Utils.SameText(primaId.Name, mergeId.Name) || !Utils.SameText(primaId.Value, mergeId.Value))
			{
				throw new Exception(string.Format("Cannot compare elements with different identifiers!" + Environment.NewLine + "Prima: '{0}'." + Environment.NewLine + "Merge: '{1}'.", prima.GetClone(false, false).Render(), merge.GetClone(false, false).Render()));
			}
			XmlItem resultItem = new XmlItem(merge.Name);
			bool mergeAttrIsAllowInWeb = false;
			bool mergeAttrIsAllowInWebOnly = false;
			foreach (NameValue attr in merge.Attributes)
			{
				if (Utils.SameText(attr.Name, "IsAllowInWeb")) { mergeAttrIsAllowInWeb = true; }
				if (Utils.SameText(attr.Name, "IsAllowInWebOnly")) { mergeAttrIsAllowInWebOnly = true; }

				string primaAttr = prima.GetAttribute(attr.Name);
				if (!Utils.SameStr(attr.Value, primaAttr))
				{
					resultItem.SetAttribute(attr.Name, attr.Value);
				}
			}
			// GetMerge copies prima's attributes before delta's, so a prima IsAllowInWeb of false
			// would survive a delta that omits it. The delta therefore sets it to true explicitly.
			// IsAllowInWebOnly gets the same treatment, with true reset to false.
			if (!mergeAttrIsAllowInWeb)
			{
				string primaAttrIsAllowInweb = prima.GetAttribute("IsAllowInWeb");
				if (!Utils.IsEmpty(primaAttrIsAllowInweb) && !Utils.ToBool(primaAttrIsAllowInweb))
				{
					resultItem.SetAttribute("IsAllowInWeb", true);
				}
			}
			if (!mergeAttrIsAllowInWebOnly)
			{
				string primaAttrIsAllowInwebOnly = prima.GetAttribute("IsAllowInWebOnly");
				if (!Utils.IsEmpty(primaAttrIsAllowInwebOnly) && Utils.ToBool(primaAttrIsAllowInwebOnly))
				{
					resultItem.SetAttribute("IsAllowInWebOnly", false);
				}
			}
			// Merge children with no prima counterpart are copied whole. Matched ones recurse, and
			// children whose delta comes out empty are left out, so unchanged subtrees add
			// nothing.
			foreach (XmlItem childItem in merge.ChildItems)
			{
				NameValue itemId = GetElementIdentifier(childItem, ref identifierNames);
				XmlItem sameChildItem = GetSameItem(prima.ChildItems, childItem.Name, itemId, ref identifierNames);
				if (Utils.IsEmpty(sameChildItem))
				{
					//Add new item.
					XmlItem childItemDelta = childItem.GetClone();
					//Set OverrideMode explicitly, because by default it copies parent attribute.
					if (!Utils.IsEmpty(itemId))
						childItemDelta.SetAttribute(XmlUtils.AttributeNames.OverrideMode, OverrideMode.Append);
					if (!childItemDelta.IsEmpty)
						resultItem.Add(childItemDelta);
				}
				else
				{
					XmlItem childItemDelta = GetDelta(sameChildItem, childItem, ref identifierNames);
					if (!childItemDelta.IsEmpty)
						resultItem.Add(childItemDelta);
				}
			}
			// Prima children missing from merge become stub elements carrying only their
			// identifier and OverrideMode Remove, which GetMerge skips when applying the delta.
			foreach (XmlItem childItem in prima.ChildItems)
			{
				NameValue itemId = GetElementIdentifier(childItem, ref identifierNames);
				XmlItem sameChildItem = GetSameItem(merge.ChildItems, childItem.Name, itemId, ref identifierNames);
				if (Utils.IsEmpty(sameChildItem))
				{
					//Remove item.
					XmlItem childItemDelta = new XmlItem(childItem.Name);
					if (!Utils.IsEmpty(itemId))
						childItemDelta.SetAttribute(itemId.Name, itemId.Value);
					childItemDelta.SetAttribute(XmlUtils.AttributeNames.OverrideMode, OverrideMode.Remove);
					resultItem.Add(childItemDelta);
				}
			}
			if (!Utils.SameStr(merge.Value, prima.Value))
			{
				// Properties values are diffed line by line, so only new or changed keys are
				// stored.
				if (Utils.SameText(prima.Name, "Properties"))
				{
					resultItem.Value = GetPropertiesDelta(merge.Value, prima.Value);
				}
				else
				{
					resultItem.Value = merge.Value;
				}
			}
			// The identifier attribute is put first on any non-empty delta element, even when it
			// is unchanged and so was not copied above. This lets GetSameItem pair the element
			// with prima when the delta is merged back.
			if (!resultItem.IsEmpty && !Utils.IsEmpty(mergeId))
			{
				if (Utils.IsEmpty(resultItem.GetAttribute(mergeId.Name)))
				{
					resultItem.Attributes.Insert(0, new NameValue(mergeId.Name, mergeId.Value));
				}
			}
			return resultItem;
		}

		#region " Delta and Merge support internal "

		/// <summary>
		/// Parses both values as lines of "Key = Value", split at the first '=' with key and value
		/// trimmed; delta entries add to or overwrite prima entries. Example: prima "A = 1" and "B
		/// = 2" with delta "B = 3" and "C = 4" gives A = 1, B = 3 and C = 4, joined with
		/// Environment.NewLine. A line without '=' throws.
		/// </summary>
		private static string GetPropertiesMerge(string primaValue, string deltaValue)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();
			string[] strs;
			strs = primaValue.Replace(Environment.NewLine, "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var value in strs)
			{
				string[] nameValuePair = value.Split(new[] { '=' }, 2);
				if (nameValuePair.Length < 2)
				{
					throw new Exception("Each line in 'Properties' tag value should have format 'Key = Value'!");
				}
				properties[nameValuePair[0].Trim()] = nameValuePair[1].Trim();
			}

			strs = deltaValue.Replace(Environment.NewLine, "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var value in strs)
			{
				string[] nameValuePair = value.Split(new[] { '=' }, 2);
				if (nameValuePair.Length < 2)
				{
					throw new Exception("Each line in 'Properties' tag value should have format 'Key = Value'!");
				}
				if (!properties.ContainsKey(nameValuePair[0].Trim()))
				{
					properties[nameValuePair[0].Trim()] = nameValuePair[1].Trim();
				}
				else if (!Utils.SameText(properties[nameValuePair[0].Trim()], nameValuePair[1].Trim()))
				{
					properties[nameValuePair[0].Trim()] = nameValuePair[1].Trim();
				}
			}
			string result = string.Join(Environment.NewLine, properties.Select(x => x.Key + " = " + x.Value).ToArray());
			return result;
		}

		/// <summary>
		/// Lists only the keys that merge adds or changes relative to prima; keys dropped from
		/// merge are not represented. Example: prima "A = 1" and "B = 2" with merge "A = 1" and "B
		/// = 5" gives just "B = 5". The merge value comes first in the parameter order.
		/// </summary>
		private static string GetPropertiesDelta(string mergeValue, string primaValue)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();
			Dictionary<string, string> propDelta = new Dictionary<string, string>();
			string[] strs;
			strs = primaValue.Replace(Environment.NewLine, "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var value in strs)
			{
				string[] nameValuePair = value.Split(new[] { '=' }, 2);
				if (nameValuePair.Length < 2)
				{
					throw new Exception("Each line in 'Properties' tag value should have format 'Key = Value'!");
				}
				properties[nameValuePair[0].Trim()] = nameValuePair[1].Trim();
			}

			strs = mergeValue.Replace(Environment.NewLine, "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var value in strs)
			{
				string[] nameValuePair = value.Split(new[] { '=' }, 2);
				if (nameValuePair.Length < 2)
				{
					throw new Exception("Each line in 'Properties' tag value should have format 'Key = Value'!");
				}
				if (!properties.ContainsKey(nameValuePair[0].Trim()))
				{
					propDelta[nameValuePair[0].Trim()] = nameValuePair[1].Trim();
				}
				else if (!Utils.SameText(properties[nameValuePair[0].Trim()], nameValuePair[1].Trim()))
				{
					propDelta[nameValuePair[0].Trim()] = nameValuePair[1].Trim();
				}
			}
			string result = string.Join(Environment.NewLine, propDelta.Select(x => x.Key + " = " + x.Value).ToArray());
			return result;
		}

		#endregion " Delta and Merge support internal "

		/// <summary>
		/// Shared by all callers and never cleared here. GetMerge writes only to the lists passed
		/// to it.
		/// </summary>
		private static List<XmlDeltaException> deltaExceptions = new List<XmlDeltaException>();
		private static List<string> errors = new List<string>();

		/// <summary>
		/// An identifier rule: an empty TagName matches any tag, and AttributeNames are tried in
		/// order, with the first one present identifying the element.
		/// </summary>
		public struct ElementIdentifierNames
		{
			public string TagName;
			public string[] AttributeNames;

			public ElementIdentifierNames(string tagName, string[] attributeNames)
			{
				this.TagName = tagName;
				this.AttributeNames = attributeNames;
			}
		}

		public static class AttributeNames
		{
			public const string OverrideMode = "OverrideMode";
		}

		/// <summary>
		/// Modes read from the OverrideMode attribute: Inherit merges recursively, Replace takes
		/// the delta element whole, Append adds an element prima must not already have, and Remove
		/// drops the prima element.
		/// </summary>
		public static class OverrideMode
		{
			public const string Append = "Append";
			public const string Remove = "Remove";
			public const string Inherit = "Inherit";
			public const string Replace = "Replace";
		}
	}
}
