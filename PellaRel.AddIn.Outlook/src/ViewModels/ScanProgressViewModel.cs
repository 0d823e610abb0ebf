/*
 * Shows mailbox scan progress. It relays the scanner's progress events as property change notices
 * and merges the scanner's status list into an observable collection the view can bind to.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Addin.Outlook.Context;
    using Addin.Outlook.Storage.Outlook.Abstract;
    using Common;
    using Addin.Outlook.Common.Entities;
    using log4net;
    using Ninject;

    internal class ScanProgressViewModel : BaseViewModel
    {
        private readonly IMailBoxScanner mailBoxScanner;
        
        public int Progress
        {
            get
            {
                return this.mailBoxScanner.Progress;
            }
        }

        public bool InProgress
        {
            get
            {
                // Reports false once progress reaches 100, even if the scanner still says it is
                // scanning.
                return this.mailBoxScanner.IsScanning && Progress < 100;
            }
        }

        public ObservableCollection<CrmEntity> ScanStatusList { get; private set; }

        public ScanProgressViewModel(IMailBoxScanner mailBoxScanner)
        {
            this.ScanStatusList = new ObservableCollection<CrmEntity>();
            this.mailBoxScanner = mailBoxScanner;
            this.mailBoxScanner.ProgressChanged += this.emailScanner_ProgressChanged;
            this.mailBoxScanner.ScanStatusListChanged += this.mailBoxScanner_ScanStatusListChanged;
        }

        private void emailScanner_ProgressChanged()
        {
            NotifyPropertyChanged("Progress");
            NotifyPropertyChanged("InProgress");
        }

        private void mailBoxScanner_ScanStatusListChanged()
        {
            // Items are matched by Id and DatabaseGuid: unknown ones are added, known ones only
            // get their Progress value copied. Entries that leave the scanner's list are never
            // removed here.
            foreach (var scanStatus in this.mailBoxScanner.ScanStatusList)
            {
                var model = ScanStatusList.FirstOrDefault(i => i.Id == scanStatus.Id && i.DatabaseGuid == scanStatus.DatabaseGuid);

                if (model == null)
                {
                    this.ScanStatusList.Add(scanStatus);
                }
                else
                {
                    model.Set("Progress", scanStatus.Get("Progress"));
                }
            }

        }
    }
}
