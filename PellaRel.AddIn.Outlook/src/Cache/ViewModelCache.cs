/*
 * Keeps a set of view models in a dictionary whose values are unused. Add skips a view model
 * already present and Remove skips one that is absent, so neither throws on a repeated call.
 * GetViewModels filters the stored view models by runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.ViewModels;

namespace PellaRel.AddIn.Outlook.Cache
{
    internal class ViewModelCache : IViewModelCache
    {
        /// <summary>
        /// Values are always null; only the keys matter, so this acts as a set.
        /// </summary>
        private readonly Dictionary<BaseViewModel, object> viewModels = new Dictionary<BaseViewModel, object>();

        #region Public Methods and Operators

        public void AddViewModel(BaseViewModel viewModel)
        {
            if (!viewModels.ContainsKey(viewModel))
            {
                viewModels.Add(viewModel, null);
            }
        }

        public void RemoveViewModel(BaseViewModel viewModel)
        {
            if (viewModels.ContainsKey(viewModel))
            {
                viewModels.Remove(viewModel);
            }
        }

        public int Count
        {
            get
            {
                return viewModels.Count;
            }
        }

        public IEnumerable<T> GetViewModels<T>() where T : BaseViewModel
        {
            // OfType is lazy; enumerating the result after the cache changes throws
            // InvalidOperationException.
            return viewModels.Keys.OfType<T>();
        }

        public IEnumerable<Entity> GetEntities()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
