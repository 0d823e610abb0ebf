/*
 * A named parameter bag built from a flat array of alternating names and values, the same shape
 * Parse produces from XML.
 */
using System.Collections.Generic;
using System.Linq;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public class ParameterContext
  {
    public Dictionary<string, object> Params;

    /// <summary>
    /// Reading a missing name returns null instead of throwing. Writing adds the name or overwrites
    /// its value.
    /// </summary>
    public object this[string name]
    {
      get
      {
        if (Params.ContainsKey(name))
        {
          return Params[name];
        }
        else
        {
          return null;
        }
      }
      set
      {
        Params[name] = value;
      }
    }

    /// <summary>
    /// Pairs are read two at a time: ("Id", 5, "Mode", "x") gives Id=5 and Mode="x". A repeated
    /// name throws from Dictionary.Add.
    /// </summary>
    public ParameterContext(params object[] contextParams)
    {
      Params = new Dictionary<string, object>();
      if (!Utils.IsNull(contextParams))
      {
        for (int i = 0; i < contextParams.Length; i += 2)
        {
          Params.Add(Utils.ToString(contextParams[i]), contextParams[i + 1]);
        }
      }
    }

    /// <summary>
    /// Each child item adds its Name and then its Value, in document order, ready to pass to the
    /// constructor.
    /// </summary>
    public static object[] Parse(string xml)
    {
      List<object> result = new List<object>();

      XmlItem root = XmlItem.Parse(xml);
      foreach (XmlItem xi in root.ChildItems)
      {
        result.Add(xi.GetAttribute("Name"));
        result.Add(xi.GetAttribute("Value"));
      }

      return result.ToArray();
    }
  }
}
