/*
 * Declares a handler signature taking a sender and plain EventArgs.
 */
namespace PellaRel.Studio.Meta
{
    public delegate void ChangedLayoutEventHandler(object sender, System.EventArgs e);
}
