using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PellaRel.Common;
using PellaRel.DataService.Meta.Model;
using PellaRel.Studio.Meta;

namespace PellaRel.Examples.MetaFields
{
    /// <summary>
    /// Registers this program's metadata provider as the program that uses these libraries does
    /// (by the assembly named in the settings), then prints each source's fields with the names
    /// the data service maps them to.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string exePath = Assembly.GetExecutingAssembly().Location;
            string folder = args.Length > 0 ? args[0] : Path.GetDirectoryName(exePath);
            MetaProvider provider = MetaManager.RegisterDefault(folder, "AssemblyFileName = " + exePath);

            foreach (var message in provider.ExceptionAdjustCollector.ExceptionAdjustMessages)
                Console.WriteLine("Load error in {0}: {1}", message.SourceName, message.ProblemDescription);

            foreach (string sourceName in provider.DataSourceNames)
            {
                var source = provider.GetDataSource(sourceName);
                // A source that failed to load (its error is printed above) has no table.
                if (source.BaseTable == null)
                    continue;
                var mapped = MappedMetadataManager.Provider.GetByCrmName(sourceName);
                Console.WriteLine("{0} ({1}) -> {2}, table {3}", source.OriginalName, source.Title, mapped.Name, mapped.Table);
                foreach (var field in mapped.Fields.Values.Where(f => source.BaseTable.Fields.ContainsKey(f.Column)))
                    Console.WriteLine("  {0,-12} {1,-12} -> {2} ({3})", field.Column, field.Title, field.Name, field.Type);
                foreach (var reference in mapped.References.Values.Where(r => source.BaseTable.Fields.ContainsKey(r.Columns[0])))
                    Console.WriteLine("  {0,-12} {1,-12} -> {2} (reference to {3})", reference.Columns[0], reference.Title, reference.Name, reference.Source);
            }
        }
    }

    /// <summary>
    /// The metadata provider this program hands in: every *.xml file of the preferred path is one
    /// source, named by its file name.
    /// </summary>
    public class FileMetaProvider : MetaProvider
    {
        private readonly List<MetaDataSource> sources = new List<MetaDataSource>();

        public override void Init(Action contextAssigner, bool skipUnknownSources = false)
        {
            foreach (string fileName in Directory.GetFiles(PreferredPath, "*.xml"))
            {
                var source = new MetaDataSource(this) { Path = string.Empty, OriginalName = Path.GetFileNameWithoutExtension(fileName) };
                source.LoadXmlFile(fileName);
                sources.Add(source);
            }
            foreach (var source in sources)
                source.Update(true);
            isInitialized = true;
        }

        public override MetaDataSource GetDataSource(string path, string name)
        {
            return GetDataSource(name);
        }

        public override MetaDataSource GetDataSource(string name)
        {
            return sources.FirstOrDefault(s => Utils.SameText(s.OriginalName, name));
        }

        public override MetaDataSource[] DataSources { get { return sources.ToArray(); } }

        public override string[] DataSourceNames { get { return sources.Select(s => s.OriginalName).ToArray(); } }
    }
}
