/*
 * Base class for the add-in's commands, implementing the WPF ICommand contract. It holds its
 * controller only through a weak reference, so Controller can return null once the controller has
 * been collected. The parameterless Execute forwards to Execute(null), and the base Execute only
 * logs the start; derived commands override it and call base. The helpers read settings and CRM
 * storage through Controller, and ProcessError logs a failure and shows it to the user in a
 * message box.
 */
using log4net;

using System;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Input;

using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;

using PellaRel.AddIn.Outlook.Helpers;

namespace PellaRel.AddIn.Outlook.Abstract
{
    internal abstract class BaseCommand : ICommand
    {
        #region Static Fields

        /// <summary>
        /// Initialised in the static context of BaseCommand, so every derived command logs under
        /// BaseCommand's logger name.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Fields

        /// <summary>
        /// A weak reference does not keep the controller alive; after collection Target is null.
        /// </summary>
        private WeakReference weakControllerReference;

        #endregion

        #region Constructors

        public BaseCommand(AddinModuleController controller)
        {
            this.weakControllerReference = new WeakReference(controller);
        }

        #endregion

        #region Properties

        internal AddinModuleController Controller
        {
            get
            {
                // The as cast yields null when the target has been collected, so callers
                // dereferencing Controller can hit a null.
                return this.weakControllerReference.Target as AddinModuleController;
            }
        }

        #endregion

        #region Delegates and Events

        public event EventHandler CanExecuteChanged;

        public Func<object> ParameterResolver;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Always true here; derived commands override it to gate execution.
        /// </summary>
        public virtual bool CanExecute(object parameter)
        {
            return true;
        }
        public virtual void Execute()
        {
            this.Execute(null);
        }

        public virtual void Execute(object parameter)
        {
            LogStartCommand(this);
        }
        public void RaiseCanExecuteChanged()
        {
            // Handlers receive null instead of an EventArgs instance.
            if (this.CanExecuteChanged != null) CanExecuteChanged(this, null);
        }
        #endregion

        #region Methods

        protected GhostingOptions CreateGhostingOptions()
        {
            Settings settings = Controller.SettingsProvider.GetSettings();
            // GetDateTimeMode is passed as a delegate, so UTC or Local is decided when the
            // consumer invokes it, not when the options are built.
            return new GhostingOptions()
                   {
                       ShouldExtractTrackingIDFromEmail = settings.AutoSyncEmailsWithTrackingID,
                       ShouldCheckAnotherEmailsWithTheSameConversationID = settings.AutoSyncCompleteEmailConversation,
                       GetDateTimeMode = GetDateTimeMode
                   };
        }

        protected string GetActualDatabaseGuid(string currentDatabaseGuid)
        {
            string actualDatabaseGuid = currentDatabaseGuid;

            // If Authorize throws, the passed GUID is returned unchanged.
            try
            {
                actualDatabaseGuid = Controller.Storage.CrmStorage.Authorize(currentDatabaseGuid);
            }
            catch (Exception ex)
            {
                // The exception is handed to the aggregation helper and its result is discarded,
                // so nothing propagates to the caller.
                ex.ProcessAggregationException();
            }

            return actualDatabaseGuid;
        }

        protected void ProcessError(Exception ex)
        {
            if (ex == null) return;

            // For an AggregateException the message comes from the aggregation helper; any other
            // exception shows its own Message.
            string errorMessage = ex is AggregateException ? ((AggregateException)ex).ProcessAggregationException() : ex.Message;
            log.Error(ex);
            MessageBox.Show(errorMessage.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private DateTimeMode GetDateTimeMode()
        {
            DateTimeMode dateTimeMode = default(DateTimeMode);
            // With no CRM storage the enum's zero value is returned.
            if(Controller.Storage.CrmStorage == null) return dateTimeMode;

            dateTimeMode = Controller.Storage.CrmStorage.UseUTC ? DateTimeMode.UTC : DateTimeMode.Local;
            return dateTimeMode;
        }

        private void LogStartCommand(object command)
        {
            // GetType gives the runtime type, so the derived command's name is logged.
            log.Debug(string.Format("<< COMMAND '{0}' is started >>", command.GetType().Name));
        }
        #endregion
    }
}
