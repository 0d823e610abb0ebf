/*
 * Holds one saved layout of a data source: name, rename, privacy, owner, default filter, refresh
 * settings, key/value entries and conditional formats. SetXml loads all of these from an XmlItem
 * and keeps a clone in OriginalXml, and Reset later reloads that clone, so SetXml must run before
 * Reset. GetXml writes the same data back. Sorted columns are not a field but the value of the
 * entry keyed "BrowserLayout.SortedColumns". Setting IsChanged to true raises OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;
using System.Data.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaLayout : ICloneable
    {
        public string Name = string.Empty;
        public string NewName = string.Empty;
        public bool IsPrivate = true;
        public string DefaultFilter;
        public int RefreshInterval;
        public string Owner;
        public bool IsSaving;
        public string SortedColumns
        {
            get { return GetSortedColumns(); }
            set { SetSortedColumns(value); }
        }
        /// <summary>
        /// Privacy as last loaded by SetXml; IsPrivateChanged compares IsPrivate with it.
        /// </summary>
        bool _isPrivateOrigin = true;
        bool _isChanged;
        public XmlItem OriginalXml;
        public MetaDataSource Source;
        public ChangedLayoutEventHandler OnChanged;
        public List<MetaLayoutEntry> MetaLayoutEntries;
        public List<MetaLayoutFormatConditional> MetaLayoutFormatConditionals;
        public string Title
        {
            // Falls back to Name when NewName is empty.
            get { return (Utils.IsEmpty(NewName)) ? Name : NewName; }
        }
        public bool IsPrivateChanged
        {
            get { return (IsPrivate != _isPrivateOrigin); }
        }

        public bool IsChanged
        {
            get { return _isChanged; }
            set { SetChanged(value); }
        }

        public RefreshPeriodEnum RefreshPeriod { get; set; }

        public bool IsDefault
        {
            get { return Utils.SameText(Name, "Default"); }
        }

        public MetaLayout(MetaDataSource source, bool isVirtualDefault)
        {
            Source = source;
            MetaLayoutEntries = new List<MetaLayoutEntry>();
            MetaLayoutFormatConditionals = new List<MetaLayoutFormatConditional>();
            // The lists are created first because reading browser defaults can add the
            // sorted-columns entry to MetaLayoutEntries.
            if (isVirtualDefault)
            {
                GetDefaultPropertiesFromBrowser();
            }
            RefreshPeriod = RefreshPeriodEnum.None;
        }

        void GetDefaultPropertiesFromBrowser()
        {
            // Any exception while reading the browser XML is swallowed, and the layout then starts
            // without sorted columns.
            try
            {
                var val = Source.Browser.GetXml().GetAttribute("SortedColumns");
                if (!Utils.IsEmpty(val))
                {
                    SortedColumns = val;
                }
            }
            catch { }
        }

        string GetSortedColumns()
        {
            var result = string.Empty;
            var key = "BrowserLayout.SortedColumns";
            // Entries with empty values are skipped. No match gives null, and two or more
            // non-empty entries with this key make SingleOrDefault throw
            // InvalidOperationException.
            result = (from entry in MetaLayoutEntries.Cast<MetaLayoutEntry>() where (entry.Key == key && !Utils.IsEmpty(entry.Value)) select entry.Value.ToString()).SingleOrDefault();
            return result;
        }

        void SetSortedColumns(string value)
        {
            var key = "BrowserLayout.SortedColumns";
            // Unlike the getter, this matches entries whatever their value, and more than one
            // match throws.
            var colValue = (from e in MetaLayoutEntries.Cast<MetaLayoutEntry>() where e.Key == key select e).SingleOrDefault();
            if (colValue == null)
            {
                colValue = new MetaLayoutEntry();
                colValue.Key = key;
                colValue.Value = value;
                MetaLayoutEntries.Add(colValue);
            }
            else
            {
                colValue.Value = value;
            }
        }

        private void SetChanged(bool value)
        {
            _isChanged = value;
            // Only a true value notifies listeners; clearing the flag raises no event.
            if (OnChanged != null && value)
            {
                OnChanged(this, EventArgs.Empty);
            }
        }


        public MetaLayoutEntry GetLayoutEntryByKey(string key)
        {
            // Keys are compared ordinally and case-sensitively; returns the first matching entry,
            // or null.
            return MetaLayoutEntries.Where(c => c.Key == key).FirstOrDefault();
        }

        /// <summary>
        /// Updates the first entry with this key in place, memo included, or appends a new entry
        /// when none exists.
        /// </summary>
        public void AddOrOverrideLayoutEntry(string key, string value, string memo)
        {
            var layoutEntry = GetLayoutEntryByKey(key);
            if (layoutEntry != null)
            {
                layoutEntry.Value = value;
                layoutEntry.Memo = memo;
            }
            else
            {
                layoutEntry = new MetaLayoutEntry();
                layoutEntry.Key = key;
                layoutEntry.Value = value;
                layoutEntry.Memo = memo;
                MetaLayoutEntries.Add(layoutEntry);
            }
        }

        public void Reset()
        {
            // OriginalXml is null until SetXml has run, so calling Reset before that throws
            // NullReferenceException.
            SetXml(OriginalXml.GetClone());
        }

        public XmlItem GetXml()
        {
            XmlItem _result = new XmlItem("Layout");
            _result.SetAttribute("Name", Name);
            _result.SetAttribute("DefaultFilter", DefaultFilter);
            _result.SetAttribute("RefreshInterval", RefreshInterval);
            
            _result.SetAttribute("NewName", NewName);
            _result.SetAttribute("Owner", Owner);
            _result.SetAttribute("IsPrivate", IsPrivate, false);
            foreach (MetaLayoutEntry entry in MetaLayoutEntries)
            {
                _result.Add(entry.GetXml());
            }

            // The FormatConditionals element is written even when the list is empty.
            XmlItem xmlFormatCond = new XmlItem("FormatConditionals");
            _result.Add(xmlFormatCond);

            foreach (MetaLayoutFormatConditional item in MetaLayoutFormatConditionals)
            {
                xmlFormatCond.Add(item.GetXml());
            }

            return _result;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            DefaultFilter = ARoot.GetAttribute("DefaultFilter");
            var refreshInterval = ARoot.GetAttribute("RefreshInterval");
            // A missing or empty attribute leaves RefreshInterval at its current value instead of
            // resetting it.
            if (!string.IsNullOrEmpty(refreshInterval))
            {
                RefreshInterval = Utils.ToInt(refreshInterval);
            }
            
            NewName = ARoot.GetAttribute("NewName");
            // A missing Owner defaults to "admin", and a missing IsPrivate loads as false rather
            // than the constructor's default of true.
            Owner = ARoot.GetAttribute("Owner", "admin");
            IsPrivate = Utils.ToBool(ARoot.GetAttribute("IsPrivate", "false"), false);
            // This snapshot is what IsPrivateChanged compares against.
            _isPrivateOrigin = IsPrivate;
            // Clearing first means SetXml replaces the existing entries instead of merging with
            // them.
            MetaLayoutEntries.Clear();
            foreach (XmlItem xmlEntry in ARoot.ChildItems)
            {
                if (Utils.SameText(xmlEntry.Name, "LayoutEntry"))
                {
                    MetaLayoutEntry entry = new MetaLayoutEntry();
                    entry.SetXml(xmlEntry);
                    // Entries whose Key came back null are dropped.
                    if (!Utils.IsNull(entry.Key))
                    {
                        MetaLayoutEntries.Add(entry);
                    }
                }
            }
            MetaLayoutFormatConditionals.Clear();
            foreach (XmlItem xmlItem in ARoot.ChildItems)
            {
                if (Utils.SameText(xmlItem.Name, "FormatConditionals"))
                {
                    foreach (XmlItem xmlEntry in xmlItem.ChildItems)
                    {
                        MetaLayoutFormatConditional result = new MetaLayoutFormatConditional(Source);
                        result.SetXml(xmlEntry);
                        MetaLayoutFormatConditionals.Add(result);
                    }
                    // Only the first FormatConditionals element is read.
                    break;
                }
            }

            OriginalXml = new XmlItem("Layout");
            // Keeps the loaded XML as the snapshot that Reset restores.
            OriginalXml = ARoot.GetClone(true, false);
        }

        public string GetEntryValueByKeyName(string key)
        {
            // Returns an empty string rather than null when no key matches, unlike
            // GetLayoutEntryByKey.
            string result = string.Empty;
            foreach (MetaLayoutEntry entry in this.MetaLayoutEntries)
            {
                if (entry.Key == key)
                {
                    return entry.Value;
                }
            }
            return result;
        }

        public object Clone()
        {
            // MemberwiseClone is shallow: the copy shares the entry lists, Source, OriginalXml and
            // OnChanged with the original, so editing entries through either one affects both.
            return this.MemberwiseClone();
        }
    }
}
