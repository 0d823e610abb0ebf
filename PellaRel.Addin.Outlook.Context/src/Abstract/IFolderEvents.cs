namespace PellaRel.Addin.Outlook.Context.Abstract
{
    /// <summary>
    /// Item events of one Outlook folder, as the host's folder event classes provide them.
    /// </summary>
    public interface IFolderEvents
    {
        /// <summary>
        /// Starts listening to the folder (a MAPIFolder).
        /// </summary>
        void ConnectTo(object folder);

        void RemoveConnection();
    }
}
