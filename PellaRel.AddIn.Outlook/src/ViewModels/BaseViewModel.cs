/*
 * Base for view models that hold an Entity and raise PropertyChanged for it. It also exposes a
 * command that opens a link, either as an email through a mailto: address or as a CRM web link
 * completed by CrmEntity.AutocompletedCrmWebLink. Errors while opening are logged, not thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Input;
using log4net;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.WPF.Common;

namespace PellaRel.AddIn.Outlook.ViewModels {
    public abstract class BaseViewModel : INotifyPropertyChanged {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected readonly IModelFactory modelFactory;

        private Entity entity;
        public event PropertyChangedEventHandler PropertyChanged;
        private bool wasLoadedCrmInfo;

        public virtual Entity Entity {
            get { return entity; }
            set {
                if (value != null) {
                    wasLoadedCrmInfo = value.WasLoadedCrmInfo;
                    // When the new entity has CRM info loaded, the field is cleared and "Entity"
                    // is raised first, then set and raised again below, so bindings refresh even
                    // when the same instance is assigned.
                    if (wasLoadedCrmInfo) {
                        entity = null;
                        NotifyPropertyChanged("Entity");
                    }
                }
                else wasLoadedCrmInfo = false;

                if (entity != value) {
                    entity = value;
                    NotifyPropertyChanged("Entity");
                }
            }
        }

        /// <summary>
        /// Each read builds a new RelayCommand bound to OpenCrmEntity.
        /// </summary>
        public ICommand OpenCrmEntityCommand { get { return new RelayCommand<string>(OpenCrmEntity); } }

        public BaseViewModel() {
        }

        public BaseViewModel(IModelFactory modelFactory) {
            this.modelFactory = modelFactory;
        }

        private void OpenCrmEntity(string link) {
            var editedlink = @link;
            if (string.IsNullOrEmpty(editedlink)) return;

            try {
                if (editedlink.Contains("@")) {
                    if (!editedlink.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                        editedlink = string.Format("mailto:{0}", editedlink);
                    BaseViewModel.log.Debug(string.Format("Open email '{0}'.", editedlink));
                    Process.Start(editedlink);
                }
                else {
                    BaseViewModel.log.Debug(string.Format("Open crm link '{0}'.", editedlink));
                    // A bare "#" is only logged and never opened.
                    if (editedlink != "#")
                        Process.Start(CrmEntity.AutocompletedCrmWebLink(editedlink));
                    else BaseViewModel.log.Debug(string.Format("This is TODO crm link '{0}' and won't open it.", editedlink));
                }
            }
            catch (Exception e) {
                // Failures from Process.Start or link completion end here and are not rethrown.
                BaseViewModel.log.Error(string.Format("Failed to open crm link '{0}'.", editedlink), e);
            }
        }

        protected void NotifyPropertyChanged(String propertyName) {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
