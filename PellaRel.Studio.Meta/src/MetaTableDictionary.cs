/*
 * Keeps a string-keyed map of MetaTable aliases and copies entries in or out, keeping the existing
 * value whenever keys collide.
 */
using System.Collections.Generic;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public class MetaTableDictionary
  {
    public Dictionary<string, MetaTable> Aliases { get; private set; }

    public MetaTableDictionary()
      : base()
    {
      Aliases = new Dictionary<string, MetaTable>();
    }

    /// <summary>
    /// Merges into the target without overwriting keys it already has. The same MetaTable
    /// references are shared, not cloned.
    /// </summary>
    public void CopyTo(MetaTableDictionary targetDictionary)
    {
      foreach (var item in this.Aliases)
      {
        if (!targetDictionary.Aliases.ContainsKey(item.Key))
        {
          targetDictionary.Aliases.Add(item.Key, item.Value);
        }
      }
    }

    /// <summary>
    /// Replaces all contents. If the input repeats a key, the first occurrence wins.
    /// </summary>
    public void CopyFrom(IEnumerable<KeyValuePair<string, MetaTable>> aliases)
    {
      Aliases.Clear();
      foreach (var item in aliases)
      {
        if (!Aliases.ContainsKey(item.Key))
        {
          Aliases.Add(item.Key, item.Value);
        }
      }
    }
  }
}
