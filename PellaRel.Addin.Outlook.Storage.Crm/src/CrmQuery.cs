/*
 * Bundles the settings of one CRM query into a mutable struct. Only instances built through the
 * keyed constructor get non-null collections; a default-constructed value leaves them null.
 */
using System;
using System.Collections.Generic;
using System.Web;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Crm {

    public struct CrmQuery {
        public string Uri;
        public bool DescriptionOnly;

        public List<string> SourceNames;
        public Dictionary<string, string[]> Fields;
        public Dictionary<string, string[]> FieldMapping;
        public Dictionary<string, string> Filters;
        public Func<CrmEntity, string> GetName;

        public readonly string Key;
        public int Top;

        public CrmQuery(string key) {
            Uri = null;
            DescriptionOnly = false;

            SourceNames = new List<string>();
            Fields = new Dictionary<string, string[]>();
            FieldMapping = new Dictionary<string, string[]>();
            Filters = new Dictionary<string, string>();
            GetName = null;

            // Key is stored URL-encoded, so a key such as "a b" is held as "a+b" and is already
            // encoded when read.
            Key = System.Net.WebUtility.UrlEncode(key);
            Top = 10;
        }
    }
}
