/*
 * Wraps a MetaField and exposes its editor-control caption, layout, state flags, trigger and
 * format as typed properties stored as strings under "EditControl.*" keys in the field's property
 * bag. As with the browser-column wrapper, accessors keep no copy: each get parses the stored text
 * and each set writes it back into Field. ControlName, the selector names, TriggerCommands and
 * Container live only on this object; no code here writes them into Field.
 */
using System.Collections.Generic;

namespace PellaRel.Studio.Meta
{
    public class MetaFieldEditor
    {
        public MetaField Field;
        public bool IsEditorField;
        public bool IsAllowedInScript;
        public string ControlName;
        public string OriginalControlName;

        public string Title
        {
            // Falls back to Field.Title through NVL; setting a caption writes only the editor key
            // and leaves Field.Title untouched.
            get { return Common.Utils.NVL(Field.GetProperty("EditControl.Caption"), Field.Title); }
            set { Field.SetProperty("EditControl.Caption", value); }
        }

        public int TitleWidth
        {
            // The widths, location and size all pass -1 as ToInt's fallback, so an unset value
            // stays distinguishable from a real coordinate or width of 0.
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.CaptionWidth"), -1); }
            set { Field.SetProperty("EditControl.CaptionWidth", Common.Utils.ToString(value)); }
        }

        public int DescriptionWidth
        {
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.DescriptionWidth"), -1); }
            set { Field.SetProperty("EditControl.DescriptionWidth", Common.Utils.ToString(value)); }
        }

        public int LocationX
        {
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.Location.X"), -1); }
            set { Field.SetProperty("EditControl.Location.X", Common.Utils.ToString(value)); }
        }

        public int LocationY
        {
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.Location.Y"), -1); }
            set { Field.SetProperty("EditControl.Location.Y", Common.Utils.ToString(value)); }
        }

        public int SizeX
        {
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.Size.Width"), -1); }
            set { Field.SetProperty("EditControl.Size.Width", Common.Utils.ToString(value)); }
        }

        public int SizeY
        {
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.Size.Height"), -1); }
            set { Field.SetProperty("EditControl.Size.Height", Common.Utils.ToString(value)); }
        }

        public Visual.AnchorStyles Anchor
        {
            // Stored as the enum's integer value and cast back, with 5 passed as the fallback; C#
            // allows casting any integer to an enum, so a stored number with no matching member
            // yields an undefined enum value rather than an error.
            get { return (Visual.AnchorStyles)Common.Utils.ToInt(Field.GetProperty("EditControl.Anchor"), 5); }
            set { Field.SetProperty("EditControl.Anchor", ((int)value).ToString()); }
        }

        public Visual.DockStyle Dock
        {
            // Same integer round trip as Anchor, with 0 passed as the fallback.
            get { return (Visual.DockStyle)Common.Utils.ToInt(Field.GetProperty("EditControl.Dock"), 0); }
            set { Field.SetProperty("EditControl.Dock", ((int)value).ToString()); }
        }

        public int TabIndex
        {
            get { return Common.Utils.ToInt(Field.GetProperty("EditControl.TabIndex"), -1); }
            set { Field.SetProperty("EditControl.TabIndex", Common.Utils.ToString(value)); }
        }

        public bool IsRequired
        {
            get { return Common.Utils.ToBool(Field.GetProperty("EditControl.Required")); }
            // Editor flags are written as "1" or "0", whereas the browser-column wrapper writes
            // its flags through Utils.ToString; ToBool reads back whatever these setters store.
            set { Field.SetProperty("EditControl.Required", value ? "1" : "0"); }
        }

        public bool IsReadOnly
        {
            get { return Common.Utils.ToBool(Field.GetProperty("EditControl.ReadOnly")); }
            set { Field.SetProperty("EditControl.ReadOnly", value ? "1" : "0"); }
        }

        public bool Enabled
        {
            // Enabled, IsVisible and IsAllowInWeb pass true as the fallback, so an unset flag
            // reads as true; IsRequired, IsReadOnly and IsAlwaysEditable read as false when unset.
            get { return Common.Utils.ToBool(Field.GetProperty("EditControl.Enabled"), true); }
            set { Field.SetProperty("EditControl.Enabled", value ? "1" : "0"); }
        }

        public bool IsVisible
        {
            get { return Common.Utils.ToBool(Field.GetProperty("EditControl.Visible"), true); }
            set { Field.SetProperty("EditControl.Visible", value ? "1" : "0"); }
        }

        public bool IsAllowInWeb
        {
            get { return Common.Utils.ToBool(Field.GetProperty("EditControl.IsAllowInWeb"), true); }
            set { Field.SetProperty("EditControl.IsAllowInWeb", value ? "1" : "0"); }
        }

        public bool IsAlwaysEditable
        {
            get { return Common.Utils.ToBool(Field.GetProperty("EditControl.IsAlwaysEditable"), false); }
            set { Field.SetProperty("EditControl.IsAlwaysEditable", value ? "1" : "0"); }
        }

        public const string TCommands = "TriggerCommands";
        /// <summary>
        /// Created empty by the constructor, so it is non-null unless a caller reassigns it.
        /// </summary>
        public List<MetaCommand> TriggerCommands;
        public string Trigger
        {
            // Trigger passes its text through unchanged in both directions, while Format's getter
            // runs the stored value through Utils.ToString.
            get { return Field.GetProperty("EditControl.Trigger"); }
            set {
                Field.SetProperty("EditControl.Trigger", value);
                }
        }

        public string Format
        {
            get { return Common.Utils.ToString(Field.GetProperty("EditControl.Format")); }
            set {
                Field.SetProperty("EditControl.Format", value); 
                }
        }

        /// <summary>
        /// These fields and Container are held only on this object and are not stored in Field's
        /// properties.
        /// </summary>
        public string EditControlClassName;
        public string SelectorSourceName;
        public string SelectorFilterName;

        // control container
        public MetaEditorContainer Container;

        public MetaFieldEditor(MetaField field)
        {
            // Only Field and TriggerCommands are set here; every other field starts at its default
            // until a caller assigns it.
            Field = field;
            TriggerCommands = new List<MetaCommand>();
        }
    }
}
