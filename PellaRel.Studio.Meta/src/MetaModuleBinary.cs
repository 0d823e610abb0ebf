/*
 * Holds one binary entry, written to and read from a flat Binary element with five attributes. On
 * reading, Title falls back to Name, and Version and Description default to empty strings, while
 * Name and FileName get no default.
 */
using System;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaModuleBinary
    {
        public string Name;
        public string Title;
        public string Version;
        public string Description;
        public string FileName;
        public XmlItem GetXml()
        {
            XmlItem XResult = new XmlItem("Binary");
            XResult.SetAttribute("Name", Name);
            XResult.SetAttribute("Title", Title, Name);
            XResult.SetAttribute("Version", Version);
            XResult.SetAttribute("Description", Description);
            XResult.SetAttribute("FileName", FileName);
            return XResult;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            Title = ARoot.GetAttribute("Title", Name);
            Version = ARoot.GetAttribute("Version", "");
            Description = ARoot.GetAttribute("Description", "");
            FileName = ARoot.GetAttribute("FileName");
        }
    }
}
