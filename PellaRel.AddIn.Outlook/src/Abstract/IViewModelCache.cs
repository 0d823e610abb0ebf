/*
 * Contract for a set of view models: add, remove, count, and fetch those of a given type, plus a
 * query for entities.
 */
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.AddIn.Outlook.ViewModels;
using PellaRel.Addin.Outlook.Common;

namespace PellaRel.AddIn.Outlook.Abstract
{
    /// <summary>
    /// Hidden from COM clients.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IViewModelCache
    {
        void AddViewModel(BaseViewModel viewModel);
        void RemoveViewModel(BaseViewModel viewModel);

        int Count { get; }

        IEnumerable<T> GetViewModels<T>() where T : BaseViewModel;

        IEnumerable<Entity> GetEntities();
    }
}
