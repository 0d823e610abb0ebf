/*
 * Syncs one Outlook e-mail to the CRM, usually through a dialog where the user checks and edits
 * the e-mail's data. Execute shows a busy window and builds a cached e-mail entity. On the normal
 * path this is asynchronous; when sending, it is synchronous and may go straight to
 * AutoSyncEmailsCommand. SyncEmailGhost then chains two continuations on the default scheduler.
 * The first looks the e-mail up in the CRM, waits its turn in a batch, and opens the dialog
 * through GUIContext. The second applies the accepted data and either queues the sync or, in batch
 * mode, saves through SyncToOutlookCommand and runs this command again. The busyView field is read
 * and written only inside GUIContext.ScheduleAction callbacks.
 */
using System;
using System.Threading;
using System.Windows;
using log4net;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.AddIn.Outlook.ViewModels;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.GUI.Views;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using System.Linq;
using System.Threading.Tasks;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
	internal class SyncEmailCommand : SyncEntityCommand
	{
		/// <summary>
		/// The busy window. ShowWalkingPaws replaces it, and HideWalkingPaws closes it and sets it
		/// back to null.
		/// </summary>
		BusyView busyView;

		public SyncEmailCommand(SyncTaskQueue syncTaskQueue, AddinModuleController controller)
			: base(syncTaskQueue, controller)
		{
		}

		public override void Execute(object parameter)
		{
			base.Execute(parameter);
			log.Debug("Syncing an email with the email sync form...");

			// The parameter must be a SyncEmailCommandParameter. Any other type gives null here,
			// and reading IsOnSendSyncing below then throws.
			var commandParameter = parameter as SyncEmailCommandParameter;

			// The busy view opens before any loading. Later it is either hidden below or left to
			// SyncEmailGhost, which hides it or shows an error in it.
			ShowWalkingPaws();

			// This stays null when the send path hands the e-mail to AutoSyncEmailsCommand or
			// fails early. In that case no dialog opens and the busy view is hidden.
			Task<Entity> ghostEntityTask = null;

			var ghostingOptions = CreateGhostingOptions();

			if (commandParameter.IsOnSendSyncing == false)
			{
				var databaseGuid = Controller.SettingsProvider.GetSettings().CurrentDatabaseGuid;
				ghostEntityTask = Controller.Storage.CreateEntityFromOutlookItemAndCache(databaseGuid, GetActualDatabaseGuid, commandParameter.MailItem, true, ghostingOptions);
			}
			else
			{
				try
				{
					var item = commandParameter.MailItem as MailItem;

					// A message that is being sent may not have an EntryID yet. Saving it gives it
					// one, so it can be found again by ID later.
					if (String.IsNullOrEmpty(item.EntryID))
					{
						item.Save();
					}

					// This is the synchronous variant, with null in place of the database-guid
					// callback. Because of the as cast, the result is null if the entity is not an
					// Email.
					var email = Controller.Storage.CreateEntityFromOutlookItemAndCacheSync(Controller.SettingsProvider.GetSettings().CurrentDatabaseGuid, null, item, true, ghostingOptions) as Email;

					// A sent date in the parameter overrides the item's own. It is copied to both
					// SentDate and SendDate of DataForSaveToCrm.
					if (commandParameter.SentDate.HasValue)
					{
						email.SentDate = commandParameter.SentDate.Value;
						email.DataForSaveToCrm.SentDate = email.SentDate;
						email.DataForSaveToCrm.SendDate = email.SentDate;
					}

					AttachCacheIdToEmail(email);

					// Wrapping the ready entity in a task lets the send path use the same dialog
					// flow as the normal path. Otherwise the e-mail is synced by
					// AutoSyncEmailsCommand with no dialog.
					if (commandParameter.CRMSynchBeforeSend)
					{
						ghostEntityTask = Task.Factory.StartNew<Entity>(() => email);
					}
					else
					{
						var autoSyncEmailsCommandParameter = new AutoSyncEmailsCommandParameter(null, email, null);
						Controller.AutoSyncEmailsCommand.Execute(autoSyncEmailsCommandParameter);
					}
				}
				catch (Exception exc)
				{
					// Send-path errors are handled here and not rethrown. If the task was not set
					// yet, the busy view is simply closed below.
					ExceptionHelper.ProcessAggregationException(exc);
				}
			}

			if (ghostEntityTask == null)
			{
				HideWalkingPaws();
			}
			else
			{
				SyncEmailGhost(ghostEntityTask, commandParameter, ghostingOptions);
			}
		}
		
		/// <summary>
		/// Writes the message into the busy view instead of closing it, so the user can still read
		/// the error.
		/// </summary>
		public void ShowErrorInWalkingPaws(string error)
		{
			GUIContext.ScheduleAction(() => busyView.ShowError(error));
		}

		public void HideWalkingPaws()
		{
			// Errors from Close are ignored. Clearing the field makes a second call do nothing.
			GUIContext.ScheduleAction(() =>
			{
				if (busyView != null)
				{
					try
					{
						busyView.Close();
					}
					catch { }

					busyView = null;
				}
			});
		}

		/// <summary>
		/// Both continuations run on TaskScheduler.Default, so they are off the GUI thread and
		/// reach the GUI only through GUIContext. The first turns the loaded entity into an
		/// accepted IEmailInfo or null. The second saves that result.
		/// </summary>
		void SyncEmailGhost(Task<Entity> ghostEntityTask, SyncEmailCommandParameter commandParameter, GhostingOptions ghostingOptions)
		{
			// Set in the first continuation's catch, so its finally keeps the busy view open to
			// show the error.
			bool wasException = false;
			ghostEntityTask
				.ContinueWith<IEmailInfo>(t =>
				{
					IEmailInfo res = null;

					try
					{
						// A faulted or cancelled load is rethrown into the catch below, which
						// shows its message in the busy view.
						if (t.Status != TaskStatus.RanToCompletion)
							ExceptionHelper.RethrowAggregateException(t.Exception);

						if (t.Result == null)
							return res;

						Email email = t.Result as Email;
						// Blocks this pool thread until the CRM lookup for the e-mail has
						// finished.
						Controller.Storage.CrmStorage.FindEntity(email).Wait();
						email.SavingOption = commandParameter.SavingOption;
						email.SetSyncDirection(SyncDirection.ToCrm);

						bool isException = false;

						if (commandParameter.MultiEmailsSyncingData != null)
						{
							try
							{
								// The loop body is empty. It waits on QueueWaiter, checking for
								// cancellation every 500 ms, until the waiter is signalled or the
								// batch is cancelled.
								do
								{
								}
								while (!commandParameter.MultiEmailsSyncingData.IsCancelled && !commandParameter.MultiEmailsSyncingData.QueueWaiter.WaitOne(500));

								var multiEmailsSyncingData = commandParameter.MultiEmailsSyncingData.GetMultiEmailsSyncingDataSelectedDatabase(email);

								// After a cancel, each waiting e-mail counts itself as processed
								// and is then skipped. Once the count has already reached the
								// total, the waiter is disposed and cleared. For example, with a
								// total of 3 and 3 processed, the waiter is disposed.
								lock (commandParameter.MultiEmailsSyncingData.ProcessedEmailsCountLocker)
								{
									if (commandParameter.MultiEmailsSyncingData.IsCancelled)
									{
										isException = true;

										if (commandParameter.MultiEmailsSyncingData.ProcessedEmailsCount
											< commandParameter.MultiEmailsSyncingData.TotalEmailsCount)
										{
											commandParameter.MultiEmailsSyncingData.ProcessedEmailsCount++;
										}
										else
										{
											commandParameter.MultiEmailsSyncingData.QueueWaiter.Dispose();
											commandParameter.MultiEmailsSyncingData.QueueWaiter = null;
										}
									}
								}

								// The target is the database chosen earlier in the batch, or else
								// the e-mail's own. Example: the e-mail is in A, B was selected,
								// and apply-to-all is off. The e-mail then moves to B and is
								// looked up in the CRM again.
								string databaseGuid = multiEmailsSyncingData.SelectedDatabase.HasValue ? multiEmailsSyncingData.SelectedDatabase.Value.Key.ToString() : email.DatabaseGuid;
								if (!isException && !multiEmailsSyncingData.ShouldApplyAllEmailsToSelectedDatabase
									&& email.DatabaseGuid != databaseGuid)
								{
									email.DatabaseGuid = databaseGuid;
									Controller.Storage.CrmStorage.FindEntity(email).Wait();
									email.SavingOption = commandParameter.SavingOption;
									email.SetSyncDirection(SyncDirection.ToCrm);
								}
							}
							catch (Exception exc)
							{
								isException = true;
								log.Error(exc);

								// The email took the waiter but opens no dialog, so it counts as
								// processed here and hands the waiter on to the next email.
								commandParameter.MultiEmailsSyncingData.MarkEmailProcessed();
							}
						}

						// A skipped or failed batch e-mail returns null, so no dialog opens for
						// it.
						if (isException == true)
						{
							return res;
						}

						// ScheduleFunc runs the dialog on the GUI side and hands its result back
						// to this pool thread.
						res = GUIContext.ScheduleFunc<IEmailInfo>(() =>
						{
							try
							{							
								bool isQuickSyncing = commandParameter.UseQuickSyncing;

								// In batch mode, the apply-to-all flag replaces UseQuickSyncing.
								// Once the user applies a choice to all, the later e-mails skip
								// the dialog.
								if (commandParameter.MultiEmailsSyncingData != null)
								{
									var multiEmailsSyncingData = commandParameter.MultiEmailsSyncingData.GetMultiEmailsSyncingDataSelectedDatabase(email);
									isQuickSyncing = multiEmailsSyncingData.ShouldApplyAllEmailsToSelectedDatabase;
								}
								
								var result = ShowingEmailInfoForm(email, commandParameter, isQuickSyncing);

								if (commandParameter.MultiEmailsSyncingData != null)
								{
									// A null result comes from a cancelled dialog or an e-mail
									// with no sender. Either one cancels the whole batch.
									if (result != null)
									{
										var multiEmailsSyncingData = commandParameter.MultiEmailsSyncingData.GetMultiEmailsSyncingDataSelectedDatabase(email);
										if (multiEmailsSyncingData.ShouldApplyAllEmailsToSelectedDatabase)
										{
											result.CurrentDatabase = multiEmailsSyncingData.SelectedDatabase;
										}
									}
									else
									{
										commandParameter.MultiEmailsSyncingData.IsCancelled = true;
									}
								}

								return result;
							}
							finally
							{
								try
								{
									if (commandParameter.MultiEmailsSyncingData != null)
									{
										// Every e-mail that reaches this point marks itself
										// processed, even when the dialog throws, so the next
										// e-mail is not left waiting.
										commandParameter.MultiEmailsSyncingData.MarkEmailProcessed();
									}
								}
								catch (Exception exc)
								{
									log.Error(exc);
								}
							}
						});
					}
					catch (Exception exc)
					{
						// The inner exception's message is preferred. Any message that contains
						// the credential error is cut down to just that text.
						string error = exc.InnerException != null
							? exc.InnerException.Message
							: exc.Message;

						if (error.Contains("The username or password is incorrect"))
							error = "The username or password is incorrect";

						ShowErrorInWalkingPaws(error);
						wasException = true;
						// Rethrowing faults this continuation, so the next continuation sees the
						// exception.
						throw;
					}
					finally
					{
						// The busy view is hidden only when there is no result and no error. After
						// an error it stays open and shows the message.
						if (res == null && wasException == false)
							HideWalkingPaws();
					}

					return res;
				}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)
				.ContinueWith(openDialogTask =>
				{
					try
					{
						IEmailInfo emailInfo = null;

						// On a fault, a cancel or a null result, emailInfo stays null, so nothing
						// is saved. Only the queued sync task is completed.
						if (openDialogTask.Status != TaskStatus.RanToCompletion
							|| openDialogTask.Result == null)
						{
							if (openDialogTask.Exception != null)
							{
								ExceptionHelper.ProcessAggregationException(openDialogTask.Exception);
							}
							else
							{
								log.Debug("ShowingEmailInfoForm. openDialogTask.Result is null");
							}
						}
						else
						{
							emailInfo = openDialogTask.Result;
							Email newEmail = emailInfo.Email;
							// ShowCompanyDomainDialog is passed as a callback, so applying the
							// changes may ask the user whether to link a domain to a company.
							emailInfo.ApplyChanges(ShowCompanyDomainDialog);

							newEmail.SavingOption = commandParameter.SavingOption;
							newEmail.SetSyncDirection(SyncDirection.ToCrm);
							newEmail.LetFullUpdate = true;
						}

						// Batch mode saves via SyncToOutlookCommand with quick syncing. It then
						// runs this command again on a copied parameter, instead of calling
						// SyncEmail. An e-mail that the dialog gave nothing for is not saved.
						if (emailInfo != null && commandParameter.MultiEmailsSyncingData != null)
						{
							SyncToOutlookCommandParameter syncToOutlookCommandParameter;
							SyncEmailCommandParameter syncEmailCommandParameter;

							using (var command = Controller.SyncToOutlookCommandFactory(ghostingOptions))
							{
								// The parameter is copied through JSON, so the rerun gets its own
								// instance and does not change the current one.
								syncToOutlookCommandParameter = SyncToOutlookCommandParameter.FromJson(commandParameter.ToJson());
								syncToOutlookCommandParameter.SavingOption = SavingEntityOption.WithoutAdditionalNotification;
								syncEmailCommandParameter = syncToOutlookCommandParameter.SyncEmailCommandParameter;

								syncEmailCommandParameter.UseQuickSyncing = true;
								syncToOutlookCommandParameter.EmailInfo = emailInfo;
								var syncResult = command.Execute(syncToOutlookCommandParameter) as SyncToOutlookCommand.SyncResult;

								// Waiting for the save happens on a separate task. This
								// continuation can return at once, and its finally completes the
								// queued sync task without waiting.
								Task.Factory.StartNew(() =>
								{
									syncResult.CurrentTask.TaskCompletionSource.Task.Wait();

									try
									{
										AttachCacheIdToEmail(syncResult.Email);

										CreateNewCommandParameterFromEntity(syncResult.Email, commandParameter, syncToOutlookCommandParameter);

										syncEmailCommandParameter.MailItem = null;

										// The entity is rebuilt for the database selected in the
										// batch. If no database was chosen, the ?. operator passes
										// a null key.
										var emailEntity = Controller.Storage.CreateEntityFromOutlookItemAndCacheSync(
											syncEmailCommandParameter.MultiEmailsSyncingData.GetMultiEmailsSyncingDataSelectedDatabase(syncResult.Email).SelectedDatabase?.Key.ToString(),
											null,
											syncResult.Email,
											true,
											ghostingOptions) as Email;

										Controller.SyncEmailCommand.Execute(syncEmailCommandParameter);

										// A banner sync is also started unless the e-mail's
										// SyncBanner is Never. It receives the e-mail as JSON, its
										// cache id and the batch counters.
										if (emailEntity.SyncBanner != EmailSyncBanner.Never)
										{
											var syncWithBannerCommandParameter = SyncBannerCommandParameter.FromJson(commandParameter.ToJson());
											syncWithBannerCommandParameter.EmailJson = emailEntity.ToJson();
											syncWithBannerCommandParameter.CacheIdFromOutlook = ((CacheableObject)emailEntity).Id;
											syncWithBannerCommandParameter.TotalProcessedEmailsCount = syncEmailCommandParameter.MultiEmailsSyncingData.ProcessedEmailsCount;
											syncWithBannerCommandParameter.TotalMailItemsCount = syncEmailCommandParameter.MultiEmailsSyncingData.TotalEmailsCount;

											Controller.SyncWithBannerCommand.Execute(syncWithBannerCommandParameter);
										}
									}
									catch (Exception exc)
									{
										ExceptionHelper.ProcessAggregationException(exc);
									}
								})
								.ContinueWith(t =>
								{
									if (t.IsFaulted)
									{
										ExceptionHelper.ProcessAggregationException(t.Exception);
									}
								});
							}

							// Returning here skips SyncEmail, but the finally below still runs.
							return;
						}

						if (emailInfo != null)
						{
							SyncEmail(emailInfo.Email, commandParameter, ghostingOptions);
						}
					}
					catch (Exception exc)
					{
						ExceptionHelper.ProcessAggregationException(exc);
					}
					finally
					{
						// Always runs, including after errors and a cancelled dialog, so the
						// queued sync task, when there is one, is always completed.
						var syncTask = commandParameter.SyncTaskCompleter?.SyncTask;
						syncTask?.CompleteTask();
					}
				}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)
			;
		}

		void ShowWalkingPaws()
		{
			// Any earlier busy view is closed first, ignoring errors, so the field always refers
			// to the newest one.
			GUIContext.ScheduleAction(() =>
			{
				try
				{
					if (busyView != null)
					{
						busyView.Close();
					}
				}
				catch { }

				busyView = new BusyView();
				busyView.Show();
			});
		}

		/// <summary>
		/// Called inside ScheduleFunc. With quick syncing, it returns the model marked ready
		/// without showing a dialog. Otherwise it needs a sender and returns null without one. It
		/// returns the accepted model only when the dialog result is true.
		/// </summary>
		IEmailInfo ShowingEmailInfoForm(Email email, SyncEmailCommandParameter commandParameter, bool useQuickSyncing)
		{
			log.Debug("Showing the email sync form...");

			var emailInfo = Controller.ModelFactory.GetEmailInfoModel(email);

			if (!useQuickSyncing)
			{
				if (emailInfo.From != null)
				{
					email.LetFullUpdate = true;

					EmailInfoWindow emailInfoWindow = new EmailInfoWindow();

					var emailInfoEditorViewModel = new EmailInfoViewModel(emailInfo, Controller.ModelFactory);
					emailInfoEditorViewModel.IsMultiEmailsSyncing = (commandParameter.MultiEmailsSyncingData != null);
					emailInfoEditorViewModel.OnLoadingRelatedToDataBegin += emailInfoWindow.OnLoadingRelatedToDataBegin;
					emailInfoEditorViewModel.OnLoadingRelatedToDataEnd += emailInfoWindow.OnLoadingRelatedToDataEnd;

					emailInfoWindow.DataContext = emailInfoEditorViewModel;

					var ghostingOptions = CreateGhostingOptions();

					// Runs when the user switches database in the dialog. The window is disabled
					// and dimmed while the e-mail is reloaded for the new database and looked up
					// in the CRM. If that fails, the window is re-enabled with the old data.
					Action<IDatabaseSelector> EmailInfoCurrentDatabaseChanged = databaseSelector =>
					{
						var currentEmailInfo = databaseSelector as IEmailInfo;

						emailInfoWindow.IsEnabled = false;
						(emailInfoWindow as UIElement).Opacity = 0.75;

						var newDatabaseGuid = currentEmailInfo.CurrentDatabase.HasValue ? currentEmailInfo.CurrentDatabase.Value.Key.ToString() : null;

						Task.Factory.StartNew<Email>(() =>
						{
							var emailEntity = Controller.Storage.CreateEntityFromOutlookItemAndCache<Email>(
								newDatabaseGuid,
								emailInfo.Email.EntryId,
								emailInfo.Email.Store.EntryId,
								true,
								ghostingOptions).Result;

							Controller.Storage.CrmStorage.FindEntity(emailEntity).Wait();

							return emailEntity;
						}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).ContinueWith(t2 =>
						{
							if (t2.IsFaulted || t2.Result == null)
							{
								if (t2.Exception != null)
								{
									ExceptionHelper.ProcessAggregationException(t2.Exception);
								}
								else
								{
									log.Debug("ShowingEmailInfoForm. newEmail is null");
								}

								GUIContext.ScheduleAction(() =>
								{
									emailInfoWindow.IsEnabled = true;
									(emailInfoWindow as UIElement).Opacity = 1;
								});

								return;
							}

							GUIContext.ScheduleAction(() =>
							{
								var loadedNewEmail = t2.Result;

								loadedNewEmail.SavingOption = commandParameter.SavingOption;
								loadedNewEmail.SetSyncDirection(SyncDirection.ToCrm);

								var newEmailInfo = Controller.ModelFactory.GetEmailInfoModel(loadedNewEmail);

								var newEmailInfoEditorViewModel = new EmailInfoViewModel(newEmailInfo, Controller.ModelFactory);
								newEmailInfoEditorViewModel.IsMultiEmailsSyncing = (commandParameter.MultiEmailsSyncingData != null);
								emailInfoWindow.DataContext = newEmailInfoEditorViewModel;

								// The handler moves to the new model and is removed from the old
								// one, so only the model being shown reacts to later switches.
								newEmailInfo.CurrentDatabaseChanged = currentEmailInfo.CurrentDatabaseChanged;
								currentEmailInfo.CurrentDatabaseChanged = null;

								emailInfoWindow.IsEnabled = true;
								(emailInfoWindow as UIElement).Opacity = 1;
							});
						});
					};

					((IDatabaseSelector)emailInfo).CurrentDatabaseChanged = EmailInfoCurrentDatabaseChanged;

					// Hidden just before the modal dialog opens, so the busy view does not sit
					// over it.
					HideWalkingPaws();
					var dialogResult = emailInfoWindow.ShowDialog();

					IEmailInfo emailInfo2 = null;

					if (dialogResult != null && dialogResult.Value == true)
					{
						// Read from DataContext rather than the first view model, because a
						// database switch may have replaced it.
						var editor = emailInfoWindow.DataContext as EmailInfoViewModel;

						emailInfo2 = editor.Model;

						// In batch mode, the apply-to-all choice and the chosen database are
						// stored for the later e-mails.
						if (commandParameter.MultiEmailsSyncingData != null)
						{
							var multiEmailsSyncingData = commandParameter.MultiEmailsSyncingData.GetMultiEmailsSyncingDataSelectedDatabase(email);
							multiEmailsSyncingData.ShouldApplyAllEmailsToSelectedDatabase = editor.ShouldApplyAllEmailsToSelectedDatabase;
							multiEmailsSyncingData.SelectedDatabase = editor.CurrentDatabase;
						}
					}

					return emailInfo2;
				}
				else
				{
					return null;
				}
			}
			else
			{
				emailInfo.IsReadyToSync = true;
				return emailInfo;
			}
		}

		/// <summary>
		/// Finds the item again through the session by its entry and store ids, writes the cache id
		/// into its extended properties and saves it. The finally releases both COM objects even
		/// when a step fails.
		/// </summary>
		void AttachCacheIdToEmail(Entity entity)
		{
			var ns = AddinContext.App.Session;
			MailItem outlookItem = null;

			try
			{
				outlookItem = ns.GetItemFromID(entity.EntryId, entity.Store.EntryId) as MailItem;
				PellaRel.Addin.Outlook.Storage.Outlook.ExtendedOutlookItemProperties.Properties.AddOrUpdateCacheId(outlookItem, entity.Id);
				outlookItem.Save();
			}
			finally
			{
				Marshalling.ReleaseOutlookObject(outlookItem, false);
				Marshalling.ReleaseOutlookObject(ns, false);
			}
		}

		/// <summary>
		/// Queues the e-mail accepted in the dialog (or by quick syncing) for the sync to the CRM. It is
		/// loaded already and holds the dialog's choices, so the task does not load it again.
		/// </summary>
		void SyncEmail(Email email, SyncEmailCommandParameter commandParameter, GhostingOptions ghostingOptions)
		{
			email.SavingOption = commandParameter.SavingOption;
			EnqueueSyncEntity(email, ghostingOptions, OnCompleted, skipDataLoading: true);
		}

		/// <summary>
		/// The JSON copy of the batch parameter gets back what JSON does not carry: the shared batch
		/// data, and the sent date of the synced e-mail.
		/// </summary>
		void CreateNewCommandParameterFromEntity(Email email, SyncEmailCommandParameter commandParameter, SyncToOutlookCommandParameter syncToOutlookCommandParameter)
		{
			var newCommandParameter = syncToOutlookCommandParameter.SyncEmailCommandParameter;
			newCommandParameter.MultiEmailsSyncingData = commandParameter.MultiEmailsSyncingData;
			newCommandParameter.SentDate = email.SentDate;
		}

		/// <summary>
		/// Runs the dialog through GUIContext and blocks until the answer comes back, so
		/// ApplyChanges can call it from a pool thread.
		/// </summary>
		CompanyDomainAssignOption ShowCompanyDomainDialog(string databaseGuid, string domain, string companyName)
		{
			return GUIContext.ScheduleFunc<CompanyDomainAssignOption>(() =>
			{
				return SyncShowCompanyDomainDialog(databaseGuid, domain, companyName);
			});
		}

		CompanyDomainAssignOption SyncShowCompanyDomainDialog(string databaseGuid, string domain, string companyName)
		{
			// Two opt-outs are checked first: the global setting, then the per-database default.
			// Either one answers DontLink without showing the dialog.
			if (Controller.SettingsProvider.GetSettings().DontAllowLinkADomainNameToACompany == true)
				return CompanyDomainAssignOption.DontLink;

			if (Controller.Storage.CrmStorage.OutlookDefaultsOptions.GetDontAllowLinkADomainNameToACompany(databaseGuid) == true)
				return CompanyDomainAssignOption.DontLink;

			var viewModel = new CompanyDomainViewModel(domain, companyName);

			var v = new CompanyDomainView
			{
				DataContext = viewModel,
			};

			v.Loaded += V_Loaded;
			v.ShowDialog();

			// Closing the dialog without making a choice also counts as DontLink.
			if (viewModel.IsChoosen == false)
				return CompanyDomainAssignOption.DontLink;
			else
				return viewModel.AssignOption;
		}

		private void V_Loaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
