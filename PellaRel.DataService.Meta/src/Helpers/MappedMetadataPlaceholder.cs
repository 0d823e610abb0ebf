/*
 * Finds and fills placeholders of the form {type::key} inside strings. Substitution passes every
 * match to SubstitutPlaceholder, which looks column keys up in the supplied data. It throws
 * SubstitutePlaceholderException for anything it cannot resolve, so one bad placeholder fails the
 * whole string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.Common;
using PellaRel.DataService.Meta.Model.Exceptions;

namespace PellaRel.DataService.Meta.Helpers
{
	public static class MappedMetadataPlaceholder
	{
		#region Public Constants

		public const string PLACEHOLDER_COLUMN = "column";
		public const string PLACEHOLDER_DICTIONARY = "dictionary";

		#endregion Public Constants

		#region Private Variables

		/// <summary>
		/// Group 1 is the type, made of word characters; group 2 is the key, which runs to the
		/// first closing brace. For example, {column::Name} gives type column and key Name.
		/// </summary>
		private static Regex rePlaceholder = new Regex("{([\\w_]+)::([^}]+)}");

		#endregion Private Variables

		#region Public Methods

		public static bool ContainsPlaceholders(string value)
		{
			return rePlaceholder.IsMatch(value);
		}

		public static string SubstitutePlaceholders(string value, IDictionary<string, object> data)
		{
			return rePlaceholder.Replace(value, (match) => SubstitutPlaceholder(match, data));
		}

		/// <summary>
		/// Returns the keys of matches of the given type in order, keeping duplicates; e.g. type
		/// column on "{column::A} {dictionary::B}" yields [A].
		/// </summary>
		public static IList<string> GetByType(string value, string type)
		{
			return (from m in rePlaceholder.Matches(value).Cast<Match>()
				where m.Groups[1].Value == type 
				select m.Groups[2].Value).ToList();
		} 

		#endregion Public Methods

		#region Private Methods

		private static string SubstitutPlaceholder(Match match, IDictionary<string, object> data)
		{
			var type = match.Groups[1].Value;
			var key = match.Groups[2].Value;
			var message = string.Empty;

			switch (type)
			{
				case PLACEHOLDER_COLUMN:
					if (data.ContainsKey(key)) return Utils.ToString(data[key]);
					else message = string.Format("The column '{0}' is not found.", key);
					break;
				case PLACEHOLDER_DICTIONARY:
					return "DictionaryValue";
				default:
					message = string.Format("The placeholder source '{0}' is not supported.", type);
					break;
			}
			// Reached when a column key is missing or the type is unknown; the message quotes the
			// whole placeholder text.
			throw new SubstitutePlaceholderException(string.Format("Failed to substitute the placeholder '{0}'. {1}", match.Value, message));
		} 

		#endregion Private Methods
	}
}
