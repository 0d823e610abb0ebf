/*
 * Wraps a caller-supplied string dictionary behind a name indexer. Reading an absent name gives an
 * empty string, and writing a value that Utils.IsEmpty reports as empty removes the entry instead
 * of storing it. The derived indexer sends every single-key read and write through
 * MetaDataOverride for its data source, passing the dictionary's own value as the last argument of
 * each read. It also adds a second indexer keyed by a PresentationContext plus a name.
 */
using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class BasePropertyIndexer
    {
        /// <summary>
        /// Held by reference, so changes made through the indexer appear in the dictionary the
        /// caller passed in, and changes made by the caller appear here.
        /// </summary>
        protected Dictionary<string, string> Properties;

        public BasePropertyIndexer(Dictionary<string, string> AProperties)
        {
            Properties = AProperties;
        }

        public string this[string Name]
        {
            get { return GetProperty(Name); }
            set { SetProperty(Name, value); }
        }

        protected virtual string GetProperty(string Name)
        {
            if (Properties.ContainsKey(Name))
            {
                return Properties[Name];
            }
            return "";
        }

        protected virtual void SetProperty(string Name, string Value)
        {
            if (Properties.ContainsKey(Name))
            {
                if (Utils.IsEmpty(Value))
                {
                    Properties.Remove(Name);
                }
                else
                {
                    Properties[Name] = Value;
                }
            }
            else
            {
                if (!Utils.IsEmpty(Value))
                {
                    Properties.Add(Name, Value);
                }
            }
        }
    }

    public class OverridePropertyIndexer : BasePropertyIndexer
    {
        protected MetaDataSource DataSource;

        public OverridePropertyIndexer(Dictionary<string, string> AProperties, MetaDataSource ADataSource)
            : base(AProperties)
        {
            DataSource = ADataSource;
        }

        /// <summary>
        /// Context-aware reads pass the same plain dictionary value as the single-key indexer does;
        /// callers can also set values directly through the public SetPropertyOverride.
        /// </summary>
        public string this[PresentationContext Context, string Name]
        {
            get { return GetPropertyOverride(Context, Name); }
            set { SetPropertyOverride(Context, Name, value); }
        }

        protected override string GetProperty(string Name)
        {
            return MetaDataOverride.GetValue(DataSource, Name, base.GetProperty(Name));
        }

        /// <summary>
        /// Unlike the base version, this never touches Properties; the value goes only to
        /// MetaDataOverride, so the wrapped dictionary keeps its old entry.
        /// </summary>
        protected override void SetProperty(string Name, string Value)
        {
            MetaDataOverride.SetValue(DataSource, Name, Value);
        }

        private string GetPropertyOverride(PresentationContext Context, string Name)
        {
            return MetaDataOverride.GetValue(DataSource, Context, Name, base.GetProperty(Name));
        }

        public void SetPropertyOverride(PresentationContext Context, string Name, string Value)
        {
            MetaDataOverride.SetValue(DataSource, Context, Name, Value);
        }
    }
}
