using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Ninject;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Tests.Crm;

namespace PellaRel.Tests.Storage
{
	/// <summary>
	/// The add-in's storage as its kernel joins it (the cache, CRM, Outlook and storage modules), over
	/// the Outlook stand-in holding the sample mailbox, the CRM data-service stand-in and a new cache
	/// file in a folder of its own.
	/// </summary>
	public sealed class StorageWorld : IDisposable
	{
		public const string Database = DataServiceFixture.Database;

		readonly DataServiceFixture crm = new DataServiceFixture();
		bool crmStopped;
		readonly string folder = Path.Combine(Path.GetTempPath(), "PellaRel.Tests.Storage", Guid.NewGuid().ToString("N"));
		public readonly Application Outlook;
		public readonly IKernel Kernel;
		public readonly IStorage Storage;

		public StorageWorld()
		{
			try
			{
				Kernel = crm.CreateKernel();
				new OutlookStorageModule().OnLoad(Kernel);
				new StorageModule().OnLoad(Kernel);
				Environment.SetEnvironmentVariable("APPDATA", folder);
				Outlook = Application.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleMailbox.xml"));
				AddinContext.Register(Outlook);
				var settings = Kernel.Get<ISettingsProvider>().GetSettings();
				settings.MultiDbSelector.Databases.Add(new Guid(Database), "Example CRM");
				settings.FoldersToSync = new List<string>();
				settings.CrmContactFolder = Folder(OlDefaultFolders.olFolderContacts).FolderPath;
				settings.CrmCalendarFolder = Folder(OlDefaultFolders.olFolderCalendar).FolderPath;

				Storage = Kernel.Get<IStorage>();
				Storage.Init();
				// As the add-in's commands do first (BaseCommand.GetActualDatabaseGuid).
				Storage.CrmStorage.Authorize(Database);
			}
			catch
			{
				crm.Dispose();
				throw;
			}
		}

		public MAPIFolder Folder(OlDefaultFolders kind)
		{
			return Outlook.Session.GetDefaultFolder(kind);
		}

		/// <summary>The items of an Outlook folder of the given kind, e.g. its contacts.</summary>
		public IEnumerable<T> Items<T>(OlDefaultFolders kind)
		{
			return Folder(kind).Items.OfType<T>();
		}

		/// <summary>The CRM's rows of a source, e.g. "Person", read with the given query.</summary>
		public JArray Crm(string source, string query)
		{
			return JArray.Parse(Kernel.Get<IDataServiceClient>().GetData(Database, null, source, query));
		}

		public void StopCrm()
		{
			crm.Dispose();
			crmStopped = true;
		}

		/// <summary>
		/// Stops the CRM stand-in. The storage is not disposed: that disposes CrmStorage, whose task
		/// queue is static and would then stop every later test's CRM calls in this process.
		/// </summary>
		public void Dispose()
		{
			if (!crmStopped) crm.Dispose();
			AddinContext.Unregistry();
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}
	}
}
