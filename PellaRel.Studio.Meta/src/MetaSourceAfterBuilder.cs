/*
 * Turns each data source's browser exports into editor containers on other data sources. For every
 * export whose target source is found, two containers are added to the target's editor: a tab page
 * under the named tab control, and a browser presentation that fills that tab page and is linked
 * by foreign key and master value aliases. Sources run in parallel, but building containers,
 * generating IDs and adding to target editors all happen under one shared lock, because different
 * sources can write to the same target editor. A failure is logged per source, and the other
 * sources still run.
 */
using System;
using System.Linq;
using PellaRel.Common;

using PellaRel.Common;
using System.Threading.Tasks;

namespace PellaRel.Studio.Meta
{
  public static class MetaSourceAfterBuilder
  {
    public static void Build(MetaProvider metaProvider)
    {
      object containersLock = new object();
      Parallel.ForEach(metaProvider.DataSources, (exportedSource) =>
      {
        try
        {
          int btindex = 0;
          if (exportedSource.Browser != null && exportedSource.Browser.BrowserExports.Count > 0)
          {
            // These names grow a cumulative suffix. For source Orders, the first export uses
            // tpcBrowserExportSpecialLabel_BEX_Orders000. After it, btindex 1 gives ...Orders0001,
            // and the third export gets ...Orders00012, because each index is appended to the name
            // that already has a suffix. The tab page name and the presentation name always change
            // together.
            string ExportedControlName = "tpcBrowserExportSpecialLabel_BEX_" + exportedSource.OriginalName + "000";
            string ExportedBrowserPresentationControlName = "bpBrowserExportSpecialLabel_BEX_" + exportedSource.OriginalName + "000";
            foreach (MetaBrowserExport be in exportedSource.Browser.BrowserExports)
            {
              MetaDataSource targetSource = metaProvider.GetDataSource(be.TargetSource);
              if (Utils.IsNull(targetSource))
                  targetSource = metaProvider.GetDataSource(be.TargetSource);

              if (!Utils.IsNull(targetSource)) lock (containersLock)
              {
                MetaEditorContainer container = new MetaEditorContainer(exportedSource);
                XmlItem ecXml = new XmlItem("Control");
                ecXml.Attributes.Add(new NameValue("TypeName", "UltraTabPageControl"));
                ecXml.Attributes.Add(new NameValue("Name", ExportedControlName));
                ecXml.Attributes.Add(new NameValue("Title", be.ExportedTabPageTitle));
                // The tab page is placed under the tab control that the export names inside the
                // target source's editor.
                container.ParentContainer = targetSource.Editor.GetContainerByName(be.TargetTabControlName);
                container.SetXml(MetaEditorContainer.XmlSection.Editor, ecXml);
                container.ID = exportedSource.Provider.GenerateNewObjectId().ToString();
                targetSource.Editor.Containers.Add(container);

                MetaEditorContainer browserPresentationContainer = new MetaEditorContainer(exportedSource);
                ecXml = new XmlItem("Control");
                ecXml.Attributes.Add(new NameValue("TypeName", "BrowserPresentation"));
                ecXml.Attributes.Add(new NameValue("Name", ExportedBrowserPresentationControlName));
                ecXml.Attributes.Add(new NameValue("SourceName", exportedSource.OriginalName));
                ecXml.Attributes.Add(new NameValue("ForeignKeyFieldAlias", be.ForeignKeyFieldAlias));
                ecXml.Attributes.Add(new NameValue("MasterValueFieldAlias", be.MasterValueFieldAlias));
                ecXml.Attributes.Add(new NameValue("Dock", "Fill"));
                // The parent is found by the tab page name added just above. The tab page must
                // already be in the target's Containers before this lookup runs.
                browserPresentationContainer.ParentContainer = targetSource.Editor.GetContainerByName(ExportedControlName);
                browserPresentationContainer.SetXml(MetaEditorContainer.XmlSection.Editor, ecXml);
                browserPresentationContainer.ID = exportedSource.Provider.GenerateNewObjectId().ToString();
                targetSource.Editor.Containers.Add(browserPresentationContainer);

                // The index only advances for exports whose target source was found, so a skipped
                // export leaves the names unchanged.
                btindex++;
                ExportedControlName += btindex.ToString();
                ExportedBrowserPresentationControlName += btindex.ToString();
              }
            }
          }

        }
        catch (Exception ex)
        {
          // An exception stops the rest of this source's exports. It is logged together with the
          // source name, and the other sources carry on.
          Log.LogException(ex, Log.LogLevel.Error);
          Log.LogMessage(string.Format("Could not export a browser from the source '{0}'", exportedSource.OriginalName), Log.LogLevel.Error);
        }
      });
    }
  }
}
