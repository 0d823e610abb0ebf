using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;
using PellaRel.Studio.Meta;

namespace PellaRel.Tests.Meta
{
    /// <summary>
    /// The metadata provider a test hands in (the program loads its own from the assembly named in
    /// its settings): sources held in memory, loaded from XML text under a path.
    /// </summary>
    public class InMemoryMetaProvider : MetaProvider
    {
        private readonly List<MetaDataSource> sources = new List<MetaDataSource>();

        public override void Init(Action contextAssigner, bool skipUnknownSources = false)
        {
            isInitialized = true;
        }

        public MetaDataSource Load(string path, string name, string xml)
        {
            var source = new MetaDataSource(this) { Path = path, OriginalName = name };
            LoadXmlInDatasource(xml, source, new List<XmlDeltaException>(), new List<string>());
            sources.Add(source);
            if (IsUpdateAfterLoadEnabled)
                source.Update(true);
            return source;
        }

        public override MetaDataSource GetDataSource(string path, string name)
        {
            return sources.FirstOrDefault(s => s.Path == path && Utils.SameText(s.OriginalName, name));
        }

        /// <summary> The source loaded last under a name overrides the earlier ones. </summary>
        public override MetaDataSource GetDataSource(string name)
        {
            return sources.LastOrDefault(s => Utils.SameText(s.OriginalName, name));
        }

        public override MetaDataSource[] DataSources
        {
            get { return sources.Where(s => s == GetDataSource(s.OriginalName)).ToArray(); }
        }

        public override string[] DataSourceNames { get { return DataSources.Select(s => s.OriginalName).ToArray(); } }
    }
}
