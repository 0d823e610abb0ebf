namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Represents a contextual collection of meta information relating to 
    /// the TreeView meta object. This object is primarily used by the
    /// FrameTreeView control, which is the visual representation of the
    /// TreeView meta object.
    /// </summary>
    public class TreeViewPresentationContext : BrowserPresentationContext
    { }
}
