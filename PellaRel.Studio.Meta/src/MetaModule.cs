/*
 * Converts a module description to and from an XmlItem tree rooted at a Module element, and reads
 * or writes it as a file or as text. GetXml and SetXml mirror each other: attributes first, then
 * Dependencies, Options, Database and Frontend, with each nested object handling its own element.
 * LoadXmlFile reads the text and passes it to LoadXmlText, which parses it and then calls SetXml;
 * SaveXmlFile writes the rendered GetXml result.
 */
using System;
using System.Collections;
using System.IO;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Модуль, содержащий данные описания сущностей базы данных и сущностей
    /// клиентской части (представления пользовательского интерфейса).
    /// </summary>
    public class MetaModule
    {
        public MetaProvider Provider;
        public string Name;
        public string Title;
        public string Version;
        public string Description;
        public MetaModuleDependencies Dependencies;
        public MetaOption[] Options;
        public MetaModuleDatabase Database;
        public MetaModuleFrontend Frontend;

        /// <summary>
        /// Dependencies, Options, Database and Frontend must all be non-null here, since each is
        /// used or enumerated without a check.
        /// </summary>
        public XmlItem GetXml()
        {
            XmlItem XResult = new XmlItem("Module");
            XResult.SetAttribute("Name", Name);
            // Name is passed as the third argument, matching SetXml, where a missing Title falls
            // back to Name.
            XResult.SetAttribute("Title", Title, Name);
            XResult.SetAttribute("Version", Version);
            XResult.SetAttribute("Description", Description);
            XResult.Add(Dependencies.GetXml());

            XmlItem XOptions = XResult.Add(new XmlItem("Options"));
            foreach (MetaOption option in Options)
            {
                XOptions.Add(option.GetXml());
            }

            XResult.Add(Database.GetXml());
            XResult.Add(Frontend.GetXml());

            return XResult;
        }

        /// <summary>
        /// Nested objects are filled in place, not created, so Dependencies, Database and Frontend
        /// must already exist. A missing child element leaves the current value as it was, while a
        /// present Options element replaces the whole array.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            Title = ARoot.GetAttribute("Title", Name);
            Version = ARoot.GetAttribute("Version", "");
            Description = ARoot.GetAttribute("Description", "");

            XmlItem XDependencies = ARoot.GetChild("Dependencies");
            if (!Utils.IsNull(XDependencies))
                Dependencies.SetXml(XDependencies);

            XmlItem XOptions = ARoot.GetChild("Options");
            if (!Utils.IsNull(XOptions))
            {
                ArrayList LOptions = new ArrayList();
                foreach (XmlItem XOption in XOptions.ChildItems)
                {
                    // Any child of Options other than Option stops loading. Options parsed so far
                    // are dropped, because the array is assigned only after the loop.
                    if (!Utils.SameStr(XOption.Name, "Option"))
                        throw new Exception(String.Format("Unexpected tag name '{0}'!", XOption.Name));
                    MetaOption LOption = new MetaOption();
                    LOption.SetXml(XOption);
                    LOptions.Add(LOption);
                }
                Options = LOptions.ToArray(typeof(MetaOption)) as MetaOption[];
            }

            XmlItem XDatabase = ARoot.GetChild("Database");
            if (!Utils.IsNull(XDatabase))
                Database.SetXml(XDatabase);

            XmlItem XFrontend = ARoot.GetChild("Frontend");
            if (!Utils.IsNull(XFrontend))
                Frontend.SetXml(XFrontend);
        }

        public void SaveXmlFile(string FileName)
        {
            Log.LogMessage("MetaModule.SaveXmlFile: BGN.", Log.LogLevel.DebugDetailed);
            Log.LogMessage(String.Format("FileName: '{0}'.", FileName));
            string LText = GetXml().Render();
            // An existing file is overwritten.
            File.WriteAllText(FileName, LText);
            Log.LogMessage("MetaModule.SaveXmlFile: END.", Log.LogLevel.DebugDetailed);
        }

        public void LoadXmlFile(string FileName)
        {
            Log.LogMessage("MetaModule.LoadXmlFile: BGN.", Log.LogLevel.DebugDetailed);
            Log.LogMessage(String.Format("FileName: '{0}'.", FileName));
            string LText = File.ReadAllText(FileName);
            LoadXmlText(LText);
            Log.LogMessage("MetaModule.LoadXmlFile: END.", Log.LogLevel.DebugDetailed);
        }

        public void LoadXmlText(string XmlText)
        {
            XmlItem LRoot = null;
            try
            {
                LRoot = XmlItem.Parse(XmlText);
            }
            catch (Exception e)
            {
                // Name is still the value from before this load, because SetXml has not run yet;
                // the parse error is kept as the inner exception.
                throw new Exception(String.Format("Failed to parse XML-definition of MetaModule '{0}'.", Name), e);
            }
            SetXml(LRoot);
        }
    }
}
