using System;
using System.Linq;
using log4net;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
    abstract class EntityWrapperWithContacts : CrmEntityWrapper
    {
		public EntityWrapperWithContacts(IDataServiceClient dataServiceClient, ICacheStorage cacheStorage, IDictionaryCache dictionaryCache)
			: base(dataServiceClient, cacheStorage, dictionaryCache)
		{
		}
		/// <summary>
		/// Copies each issue the found entity reports into this wrapper's Issues, prefixing the
		/// caller's title, so "Owner" and "No email" become "Owner; No email".
		/// </summary>
		protected void FindContact(Entity entity, string issueTitle)
		{
			var entityWrapper = InstantiateWrapper(entity);
			entityWrapper.Find();
			foreach (var issue in entityWrapper.Issues)
			{
				Issues.Add(new SyncIssue(issue.Entity)
				{
					Title = string.Format("{0}; {1}", issueTitle, issue.Title)
				});
			}
		}
	    
		protected void ReLoadOrSaveContact(Contact contact)
		{
			if (!string.IsNullOrEmpty(contact.CrmId))
			{
				// A local change newer than the last sync takes priority over an expired cache, so
				// the contact is pushed to CRM instead of being reloaded over it.
				if (contact.IsModifiedDateLargeThanSyncDate())
				{
					// Куча контактов с коллизиями в ящике. 
					// Т.к. сейчас сохранение контакта происходит только если он помечен ToSync, то из-за этого сохранение может никогда и не происходить. Контакты будут обновляться из CRM и будут бесконечные коллизии.
					// Поэтому форсируем сохранение.
					SaveContact(contact, true);
					// Keeps the cached copy in step with what was just saved.
					cacheStorage.InsertOrUpdateEntity(contact, true);
				}
				else if (contact.IsCachedDataFromCRMExpiredForEntity())
				{
					log.DebugFormat("Reload contact '{0}' from CRM", contact);
					new ContactWrapper(dataServiceClient, cacheStorage, dictionaryCache, contact).Find();
				}
			}

			// Not an else: this runs whenever CrmId is still empty at this point, and saves the
			// contact as new.
			if (string.IsNullOrEmpty(contact.CrmId))
			{
				log.DebugFormat("Contact '{0}' contains null CrmID", contact);
				SaveContact(contact);
			}
		}

		/// <summary>
		/// The selected match wins only for an unresolved contact with two or more matches. With no
		/// selection, or in any other case, the contact's own key is used. A selected match without
		/// an Id throws.
		/// </summary>
		protected CrmKey GetContactCrmKeyFromMatches(Contact contact)
		{
			// т.к. предыдущий метод вызывает сохранение контакта, то берем оттуда инфу о выбранном матче или нет
			if (!contact.IsResolved && contact.CrmMatches.Count > 1)
			{
				var selectedMatch = contact.CrmMatches.FirstOrDefault(m => m.IsSelected);

				if (selectedMatch != null)
				{
					if (string.IsNullOrEmpty(selectedMatch.Id))
					{
						throw new Exception(string.Format("Contact '{0}' contains selected match with empty Id", contact));
					}

					return new CrmKey(selectedMatch.DatabaseGuid, selectedMatch.Id);
				}
			}
			return new CrmKey(contact.DatabaseGuid, contact.CrmId);
		}

		private bool SaveContact(Contact contact, bool forceSave = false)
		{
			// Without forceSave, only a contact lacking CrmId is saved. Otherwise this returns
			// true without doing anything.
			if (Utils.IsEmpty(contact.CrmId) || forceSave)
			{
				contact.FillDataForSaveToCrm();
				var contactWrapper = new ContactWrapper(dataServiceClient, cacheStorage, dictionaryCache, contact);
				Boolean ret = contactWrapper.SaveData();
				// Без вызова этого метода в контакте заполняется только CrmID, но не заполняются другие поля, в т.ч. такие как Version, GlobalVersion и PortalVersion.
				// Из-за этого происходил ряд ошибок, а конкретно нельзя было произвести объединение дубликатов, т.к. в процессе перезагорузки СRM контакт изменялся (он не содержал информации о PortalVersion),
				// и после необходимо было проводить синхронизацию для создания правильной стурктуры.
				contactWrapper.Find();
				return ret;
			}

			return true;
		}

		private void CheckCanWeSaveNewContactsToCrm()
	    {
		}

		private readonly static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
