/*
 * Treats string-keyed pairs as equal when their keys match, whatever their values; a null key
 * makes GetHashCode throw.
 */
using System.Collections.Generic;

namespace PellaRel.DataService.Meta.Helpers
{
	class KeyValueComparer<T> : IEqualityComparer<KeyValuePair<string, T>>
	{
		public bool Equals(KeyValuePair<string, T> x, KeyValuePair<string, T> y)
		{
			return x.Key == y.Key;
		}

		public int GetHashCode(KeyValuePair<string, T> obj)
		{
			return obj.Key.GetHashCode();
		}
	}
}
