/*
 * Helpers over a mapped metadata source. One builds a display name for an entity from its
 * descriptor fields; three others pick out fields by a single flag each (editable table, shown in
 * browser, descriptor).
 */
using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.DataService.Meta.Model.Elements;

namespace PellaRel.Addin.Outlook.Storage.Crm.Meta
{
    using System.Collections;

    using Common;

    internal static class MetaHelper
    {
        public static string GetEntityName(this CrmEntity entity, MappedMetadataSource source)
        {
            string name                     = string.Empty;
            // The sequence is lazy. It holds the string values of descriptor fields in the order
            // of source.Fields, with empty values dropped.
            IEnumerable<string> keyFieldVals = source.Fields.Where(f => f.Value.IsDescriptor).Select(f => PellaRel.Common.Utils.ToString(entity.Get(f.Key))).Where(v => !string.IsNullOrEmpty(v));

            // FirstOrDefault is null only when no descriptor value is non-empty, which keeps
            // Aggregate (throws on an empty sequence) from running; the name then stays empty.
            if (keyFieldVals.FirstOrDefault() != null)
            {
                // Joins the values with single spaces. For example, descriptor values "Ann" and
                // "Lee" give "Ann Lee".
                name = keyFieldVals.Aggregate((r, v) => 
                {
                    r = string.Format("{0} {1}", r, v);

                    return r;
                });
            }

            return name;
        }

        public static MappedMetadataField[] LoadEditorFields(MappedMetadataSource source)
        {
            // Returns the field objects, not their keys, in the enumeration order of
            // source.Fields.
            return source.Fields.Select(kv => kv.Value).Where(f => f.BelongsToAnEditableTable).ToArray();
        }

        public static MappedMetadataField[] LoadBrowserFields(MappedMetadataSource source)
        {
            return source.Fields.Select(kv => kv.Value).Where(f => f.DisplayInBrowser).ToArray();
        }

        public static MappedMetadataField[] LoadDescriptorFields(MappedMetadataSource source)
        {
            return source.Fields.Select(kv => kv.Value).Where(f => f.IsDescriptor).ToArray();
        }
    }
}
