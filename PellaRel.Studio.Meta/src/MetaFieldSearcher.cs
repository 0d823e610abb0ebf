namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Search-panel settings for one field; unlike the browser and editor wrappers its values are
    /// plain fields and are not stored on the MetaField.
    /// </summary>
    public class MetaFieldSearcher
    {
        public MetaField Field;
        // this means that Field metafield can be used as a searcher field
        public bool Enabled;
        // where is the control binded to the field?
        public string ControlName;
        public string Title;

        // control container
        public MetaEditorContainer Container;

        public MetaFieldSearcher(MetaField field)
        {
            Field = field;
        }
    }

}
