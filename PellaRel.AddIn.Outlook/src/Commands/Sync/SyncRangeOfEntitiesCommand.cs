/*
 * Synchronizes a batch of Outlook items taken from the command's context: an explicit collection,
 * the item open in an inspector, or an explorer's selection. Execute first resolves the target
 * database, possibly through a selector dialog shown via the GUI context. In background mode it
 * then counts the mail items to choose a route for each item. Each item goes either to the
 * controller's SyncEmailCommand as its own parameter or through SyncItem, which builds a cached
 * entity asynchronously and queues it for sync when that finishes.
 */
namespace PellaRel.AddIn.Outlook.Commands.Sync
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Office.Interop.Outlook;

    using PellaRel.AddIn.Outlook.Abstract;
    using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
    using PellaRel.AddIn.Outlook.Commands.Sync.Parameters.SyncEmailCommandParameterParts;
    using PellaRel.Addin.Outlook.GUI.Views;
    using PellaRel.AddIn.Outlook.Sync;
    using PellaRel.AddIn.Outlook.ViewModels;
    using PellaRel.Addin.Outlook.Common;
    using PellaRel.Addin.Outlook.Common.Utils;
    using PellaRel.Addin.Outlook.Storage.Abstract;
    using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;

    using MailItem = Microsoft.Office.Interop.Outlook.MailItem;

    internal class SyncRangeOfEntitiesCommand : SyncEntityCommand
    {
        public SyncRangeOfEntitiesCommand(SyncTaskQueue syncTaskQueue, AddinModuleController controller)
            : base(syncTaskQueue, controller)
        {
        }

        /// <summary>
        ///  Синхронизируем коллекцию выделенных в текущий момент писем (их троек для почтовых трэдов).
        ///  Если выделенных сообщений несколько, то возможно запросить выбор базы пользователем.
        ///  Выделенное сообщение базируется на типе контекста команды.
        /// </summary>
        /// <param name="parameter"></param>
        public override void Execute(object parameter)
        {
            base.Execute(parameter);
            var param = parameter as SyncRangeOfEntitiesCommandParameter;

            bool isDatabaseSelectorCancelled;
            // A cancelled dialog stops the whole command before any item is touched. The dialog
            // only appears in quick-sync mode with a current database already set, so in every
            // other case no cancellation is reported.
            string databaseGuid = SelectDatabaseGuid(param.OnlyQuickSync, out isDatabaseSelectorCancelled);

            if (isDatabaseSelectorCancelled)
            {
                return;
            }

            IEnumerable items = null;
            // The context type decides where items come from; any other context leaves items null
            // and the command does nothing.
            if (param.Context is IEnumerable)
            {
                items = param.Context as IEnumerable;
            } 
            else if (param.Context is Inspector)
            {
                var inspector = param.Context as Inspector;
                var list = new List<object>();
                // An inspector holds a single item, so it is wrapped in a one-element list to
                // share the enumeration below.
                list.Add(inspector.CurrentItem);
                items = list;
            } 
            else if (param.Context is Explorer)
            {
                var explorer = param.Context as Explorer;
                items = explorer.Selection;
            }
            
            if (items==null)
            {
                return;
            }

            // Only background mode runs the counting pass, so in quick-sync mode itemsCount stays
            // 0 and every item goes through SyncItem.
            bool isForceBackgroundMode = !param.OnlyQuickSync;
            bool hasCurrentDatabaseGuid = !string.IsNullOrEmpty(databaseGuid);
            IEnumerator enumerator3ItemsTriads = null;
            int itemsCount = 0;

            // itemsCount counts only MailItem entries while count counts every item. Without a
            // current database the pass stops after the second item, since only "more than one"
            // matters then. Example: three mails and no database give count 2 after item two, the
            // loop breaks, and itemsCount is 2.
            if (isForceBackgroundMode)
            {
                enumerator3ItemsTriads = items.GetEnumerator();
                int count = 0;

                try
                {
                    while (enumerator3ItemsTriads.MoveNext())
                    {
                        // проверить, является ли элемент сообщением electronic mail
                        if (enumerator3ItemsTriads.Current is MailItem)
                        {
                            itemsCount++;
                        }
                        count++;

                        // если больше одного оутлук объекта выделено для синхронизации, 
                        // и не происходит синхронизация в выбранную базу, то за один раз синхронизоировать больше одного объекта не получится,
                        // так как после сихронизации первого объекта (который гарантировано синхронизируется под ./Admin)
                        // надо вызвать форму выбора базы как минимум один раз
                        // поэтому считаем только первые два объекта в пределах этой команды
                        if (count > 1 && !hasCurrentDatabaseGuid)
                        {
                            break;
                        }

                    }
                }
                finally
                {
                    // The enumerator may be an adapter over an Outlook object; its underlying
                    // object is handed to Marshalling.ReleaseOutlookObject, which is why the
                    // second pass takes a fresh enumerator.
                    var countingAdapter = enumerator3ItemsTriads as ICustomAdapter;
                    if (countingAdapter != null)
                    {
                        Marshalling.ReleaseOutlookObject(countingAdapter.GetUnderlyingObject(), false);
                    }
                }
            }

            enumerator3ItemsTriads = items.GetEnumerator();

            // создать setting для ghosting коллекции объектов
            GhostingOptions ghostingOptions = this.CreateGhostingOptions();

            // Shared progress data exists only when more than one mail was counted, e.g.
            // TotalEmailsCount 3 for three mails with a database set; otherwise each chunk gets
            // null.
            MultiEmailsSyncingData multiEmailsSyncingData = (itemsCount > 1) ? new MultiEmailsSyncingData() { TotalEmailsCount = itemsCount } : null;
            int index = 1;

            try
            {
                enumerator3ItemsTriads.Reset();

                while (enumerator3ItemsTriads.MoveNext())
                {
                    // index only numbers these log messages, starting at 1.
                    BaseCommand.log.Debug($"Syncing range of entitities. Put item #{index} in queue");

                    var item = enumerator3ItemsTriads.Current;
                        
                    // Background mode routes to SyncEmailCommand when exactly one mail was
                    // counted, or several with a current database. Example: two mails and no
                    // database give itemsCount 2 with hasCurrentDatabaseGuid false, so both go
                    // through SyncItem with the empty or null guid. The test uses the mail count
                    // but applies to every item, mail or not.
                    if (isForceBackgroundMode && (itemsCount == 1 || hasCurrentDatabaseGuid && itemsCount > 1))
                    {
                        // ручной вызов для переключения в асинхронный режим, облегчающий работу интерфейса приложения
                        var aChunk = new SyncEmailCommandParameter(item, param.SavingOption, null, false, false, false, multiEmailsSyncingData);
                        this.Controller.SyncEmailCommand.Execute(aChunk);
                    }
                    else
                    {
                        // SyncItem does not wait for its task, so the loop moves on while entity
                        // creation is still running.
                        this.SyncItem(databaseGuid, item, param.SavingOption, ghostingOptions);
                    }

                    index++;
                }
            }
            finally
            {
                // This runs even if a sync call throws. The enumerator's underlying object and
                // then the item collection itself are passed to Marshalling.ReleaseOutlookObject.
                var adapter = enumerator3ItemsTriads as ICustomAdapter;
                if (adapter != null)
                {
                    Marshalling.ReleaseOutlookObject(adapter.GetUnderlyingObject(), false);
                }
                Marshalling.ReleaseOutlookObject(items, false);
            }
        }


        /// <summary>
        /// Returns the settings' current database unchanged when none is set or when not in
        /// quick-sync mode; otherwise it asks the user. isCancelled is true only when the dialog
        /// closes without an OK result.
        /// </summary>
        private string SelectDatabaseGuid(bool useQuickSync, out bool isCancelled)
        {
            isCancelled= false;
            bool isDatabaseSelectorCancelled = false;

            Addin.Outlook.Common.Settings settings = this.Controller.SettingsProvider.GetSettings();
            string databaseGuid = settings.CurrentDatabaseGuid;

            if (string.IsNullOrEmpty(databaseGuid) || !useQuickSync)
            {
                return databaseGuid;
            }
            
            // The dialog is built and shown inside GUIContext.ScheduleFunc. The lambda writes the
            // captured databaseGuid and isDatabaseSelectorCancelled, and the flag is copied to
            // isCancelled after the call returns.
            string aDatabaseGuid =  GUIContext.ScheduleFunc(() =>
                {
                    /* ask current database */
                    var databaseSelectorWindow = new DatabaseSelectorWindow();
                    var databaseSelectorModel = this.Controller.ModelFactory.GetDatabaseSelectorModel();
                    var databaseSelectorViewModel = new DatabaseSelectorViewModel<IDatabaseSelector>(databaseSelectorModel, this.Controller.ModelFactory);

                    databaseSelectorWindow.DataContext = databaseSelectorViewModel;

                    var dialogResult = databaseSelectorWindow.ShowDialog();

                    if (dialogResult.HasValue && dialogResult.Value)
                    {
                        // Confirming without choosing a database keeps the guid read from
                        // settings.
                        if (databaseSelectorViewModel.CurrentDatabase.HasValue)
                        {
                            databaseGuid = databaseSelectorViewModel.CurrentDatabase.Value.Key.ToString();
                        }
                    }
                    if (!dialogResult.HasValue || !dialogResult.Value)
                    {
                        isDatabaseSelectorCancelled = true;
                    }

                    return databaseGuid;
                }
            );

            isCancelled = isDatabaseSelectorCancelled;
            return aDatabaseGuid;
        }

        /// <summary>
        /// Starts entity creation in storage and attaches a continuation on the default scheduler.
        /// The method returns at once and reports nothing to its caller.
        /// </summary>
        private void SyncItem(string databaseGuid, object outlookItem, Addin.Outlook.Common.Entities.Enums.SavingOption savingOption, GhostingOptions ghostingOptions)
        {
            this.Controller.Storage.CreateEntityFromOutlookItemAndCache(databaseGuid, this.GetActualDatabaseGuid, outlookItem, false, ghostingOptions)
                .ContinueWith(t =>
                    {
                        // Only a completed task has a usable Result. A non-null ghost is enqueued,
                        // and errors while enqueueing go to ProcessError. Any other status hands
                        // t.Exception to ExceptionHelper.ProcessAggregationException.
                        if (t.Status == TaskStatus.RanToCompletion)
                        {
                            try
                            {
                                var ghost = t.Result;

                                if (ghost != null)
                                {
                                    EnqueueSyncEntity(this, ghost, savingOption, false);                                    
                                }
                                else
                                {
                                    log.Debug("WARNING: SyncItem. ghost is null");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                ProcessError(ex);
                            }
                        }
                        else
                        {
                            ExceptionHelper.ProcessAggregationException(t.Exception);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

    }

}
