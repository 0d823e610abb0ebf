/*
 * Holds report parameters by name, built from a flat name-value argument list and read with an
 * indexer that returns null for unknown names.
 */
using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class ReportContext
    {
        public Dictionary<string, object> Params;

        public ReportContext(params object[] contextParams) :base()
        {
            Params = new Dictionary<string, object>();
            if (!Utils.IsNull(contextParams))
            {
                // Reads pairs: ("A", 1, "B", 2) gives A=1 and B=2; an odd count throws at i + 1,
                // and a repeated name throws in Add.
                for (int i = 0; i < contextParams.Length; i += 2)
                    Params.Add(Utils.ToString(contextParams[i]), contextParams[i + 1]);
            }
        }

        public object this[string name]
        {
            get
            {
                if (Params.ContainsKey(name)) {
                    return Params[name];
                }
                else {
                    return null;
                }
            }
            set
            {
                Params[name] = value;
            }
        }
    }
}
