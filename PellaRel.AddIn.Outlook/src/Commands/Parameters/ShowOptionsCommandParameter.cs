/*
 * Wraps a factory delegate, so IFolderEvents is created only when the reader of the parameter
 * invokes it.
 */
using System;
using PellaRel.Addin.Outlook.Context.Abstract;

namespace PellaRel.AddIn.Outlook.Commands.Parameters
{
    internal class ShowOptionsCommandParameter
    {
        public Func<IFolderEvents> FolderEventsCreator { get; private set; }

        public ShowOptionsCommandParameter(Func<IFolderEvents> folderEventsCreator)
        {
            FolderEventsCreator = folderEventsCreator;
        }
    }
}
