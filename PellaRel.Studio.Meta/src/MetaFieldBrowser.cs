/*
 * Exposes a field's browser-column settings as typed properties that read and write string entries
 * in the wrapped MetaField's property bag under "BrowserColumn.*" keys. Nothing is cached here:
 * each getter converts the stored text through Common.Utils and each setter converts the value
 * back, so changes land straight in Field and are seen by any other code reading the same keys.
 * Field must be set before any property is used, because every accessor dereferences it.
 */
namespace PellaRel.Studio.Meta
{
    public class MetaFieldBrowser
    {
        public MetaField Field;
        /// <summary>
        /// IsBrowserField and IsAllowedInScript are plain fields on this object and are not written
        /// into Field's properties.
        /// </summary>
        public bool IsBrowserField;
        public bool IsAllowedInScript;

        /// <summary>
        /// The caption falls back to the field's own Title through NVL; the setter writes only the
        /// browser key, so Field.Title itself is never changed here.
        /// </summary>
        public string Title
        {
            get { return Common.Utils.NVL(Field.GetProperty("BrowserColumn.Caption"), Field.Title); }
            set { Field.SetProperty("BrowserColumn.Caption", value); }
        }

        public string Description
        {
            get { return Common.Utils.NVL(Field.GetProperty("BrowserColumn.Description"), Field.Description); }
            set { Field.SetProperty("BrowserColumn.Description", value); }
        }

        public string GroupName
        {
            get { return Field.GetProperty("BrowserColumn.FieldsGroup"); }
            set { Field.SetProperty("BrowserColumn.FieldsGroup", value); }
        }

        public bool Visible
        {
            // Stored under the key "ShowImmediately", not "Visible", and read without a fallback
            // argument, unlike IsAllowInWeb.
            get { return Common.Utils.ToBool(Field.GetProperty("BrowserColumn.ShowImmediately")); }
            set { Field.SetProperty("BrowserColumn.ShowImmediately", Common.Utils.ToString(value)); }
        }

        public int VisiblePosition
        {
            // -1 is passed as ToInt's fallback, which gives callers a value distinct from a real
            // position 0 when nothing usable is stored; the width properties use the same
            // fallback.
            get { return Common.Utils.ToInt(Field.GetProperty("BrowserColumn.VisualPosition"), -1); }
            set { Field.SetProperty("BrowserColumn.VisualPosition", Common.Utils.ToString(value)); }
        }

        public bool IsEditable
        {
            get { return Common.Utils.ToBool(Field.GetProperty("BrowserColumn.IsEditable")); }
            set { Field.SetProperty("BrowserColumn.IsEditable", Common.Utils.ToString(value)); }
        }

        public bool IsAllowInWeb
        {
            // true is passed as the fallback, so a field with nothing stored counts as allowed in
            // web, while the other flags here rely on ToBool's own default.
            get { return Common.Utils.ToBool(Field.GetProperty("BrowserColumn.IsAllowInWeb"), true); }
            set { Field.SetProperty("BrowserColumn.IsAllowInWeb", Common.Utils.ToString(value)); }
        }

        public bool RefreshAfterUpdate
        {
            get { return Common.Utils.ToBool(Field.GetProperty("BrowserColumn.RefreshAfterUpdate")); }
            set { Field.SetProperty("BrowserColumn.RefreshAfterUpdate", Common.Utils.ToString(value)); }
        }

        public int WidthPixels
        {
            get { return Common.Utils.ToInt(Field.GetProperty("BrowserColumn.WidthPixels"), -1); }
            set { Field.SetProperty("BrowserColumn.WidthPixels", Common.Utils.ToString(value)); }
        }

        public int WidthChars
        {
            get { return Common.Utils.ToInt(Field.GetProperty("BrowserColumn.WidthChars"), -1); }
            set { Field.SetProperty("BrowserColumn.WidthChars", Common.Utils.ToString(value)); }
        }

        public string Alignment
        {
            // Alignment and Format pass string.Empty as the fallback to Utils.ToString.
            get { return Common.Utils.ToString(Field.GetProperty("BrowserColumn.Alignment"), string.Empty); }
            set { Field.SetProperty("BrowserColumn.Alignment", Common.Utils.ToString(value)); }
        }

        public string Format
        {
            get { return Common.Utils.ToString(Field.GetProperty("BrowserColumn.Format"), string.Empty); }
            set { Field.SetProperty("BrowserColumn.Format", Common.Utils.ToString(value)); }
        }

        public MetaFieldBrowser(MetaField field)
        {
            Field = field;
        }
    }
}
