/*
 * Contract for scanning a mailbox with given ghosting options, reporting progress, a status list
 * of CRM entities and completion through parameterless events.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using System;
using System.Collections.Generic;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Abstract
{
	public interface IMailBoxScanner
	{
		event Action ProgressChanged;
		event Action ScanFinished;
		event Action ScanStatusListChanged;

		bool IsScanning { get; }
		int Progress { get; }
		IList<CrmEntity> ScanStatusList { get; }

		void Scan(GhostingOptions ghostingOptions);
	}
}
