/*
 * Backs the dialog that links an Outlook email to CRM records: sender, recipients, copies,
 * company, related records and security level for one IEmailInfo model. The constructor wraps the
 * model's search entries in CrmSearchViewModel objects and subscribes to "Key" changes on the
 * company and on each To entry. Any such change rebuilds the related-record suggestions from the
 * first participant's and the company's selected ids, and may auto-add detected ones. Related,
 * SecurityLevel and SyncCC read and write straight through to the model, so edits made here are
 * already in the model that Ok flags as ready to sync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.GUI.Views;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.Common;
using PellaRel.WPF.Common;
using System.ComponentModel;
using System.Windows;

#pragma warning disable 1591

namespace PellaRel.AddIn.Outlook.ViewModels {
  [System.Runtime.InteropServices.ComVisible(false)]
  public class EmailInfoViewModel : DatabaseSelectorViewModel<IEmailInfo> {
    public override string WindowCaption {
      get { return "Email Info"; }
    }

    /// <summary>
    /// Raised around building the record browser in AddToRelated, so a host can show a busy state
    /// while the search model loads; End is raised before the browser dialog opens, and also on
    /// failure if Begin had already fired.
    /// </summary>
    public event Action OnLoadingRelatedToDataBegin;
    public event Action OnLoadingRelatedToDataEnd;

    /// <summary>
    /// Each read builds a new RelayCommand, so every binding that reads the property gets its own
    /// command object.
    /// </summary>
    public System.Windows.Input.ICommand CreateNewCompanyCommand {
      get { return new RelayCommand(this.CreateNewCompany); }
    }

    public System.Windows.Input.ICommand CreateNewPersonCommand {
      get { return new RelayCommand(this.CreateNewPersonForFrom); }
    }

    public System.Windows.Input.ICommand AddToRelatedCommand {
      get { return new RelayCommand(this.AddToRelated); }
    }

    public System.Windows.Input.ICommand ClearRelatedCommand {
      get { return new RelayCommand(this.ClearRelated); }
    }

    public System.Windows.Input.ICommand RemoveItemCommand {
      get { return new RelayCommand<object>(this.RemoveItem); }
    }

    public bool IsInboundEmail { get; private set; }
    public CrmSearchViewModel From { get; private set; }
    public ObservableCollection<CrmSearchViewModel> To { get; private set; }
    /// <summary>
    /// Inbound mail looks at the sender and outbound mail at its single recipient; the picker is
    /// hidden when that contact is itself a company. Example: outbound with two To entries gives
    /// false, and inbound with no matched sender gives true.
    /// </summary>
    public bool DoesCompanyShow {
      get {
        bool result = true;

        if (IsInboundEmail) {
          if (From != null && From.Contact != null) {
            result = !From.Contact.IsCompany;
          }
        } else if (To.Count == 1) {
          CrmSearchViewModel searchTo = To[0];

          if (searchTo.Contact != null) {
            result = !searchTo.Contact.IsCompany;
          }
        } else {
          result = false;
        }

        return result;
      }
    }

    public ObservableCollection<CrmSearchViewModel> CC { get; private set; }
    public CrmSearchViewModel Company { get; private set; }

    public CrmSearchViewModel Regarding { get; private set; }

    public ObservableCollection<CrmEntity> Related {
      get { return model.Related; }
    }

    public bool IsRelatedEmpty {
      get { return model.Related.Count == 0; }
    }

    public List<ActivitySecurityLevel> SecurityLevels {
      get { return model.SecurityLevels; }
    }

    public ActivitySecurityLevel SecurityLevel {
      get { return model.SecurityLevel; }
      set { model.SecurityLevel = value; }
    }

    public CrmSuggestionViewModel SuggestionsForRelated { get; private set; }

    public bool SyncCC {
      get { return Model.SyncCC; }
      set { Model.SyncCC = value; }
    }

    /// <summary>
    /// True only when several emails are syncing at once and there are databases to choose from.
    /// </summary>
    public bool IsMultiEmailsSyncingToMultiDb {
      get {
        return this.HasDatabases && this.IsMultiEmailsSyncing;
      }
    }

    public bool IsMultiEmailsSyncing { get; set; }


    private bool shouldApplyAllEmailsToSelectedDatabase = false;

    public bool ShouldApplyAllEmailsToSelectedDatabase {
      get {
        return shouldApplyAllEmailsToSelectedDatabase;
      }
      set {
        shouldApplyAllEmailsToSelectedDatabase = value;
      }
    }

    /// <summary>
    /// To entries get the Key-change handler but CC entries do not, so editing a CC entry never
    /// refreshes the suggestions. The first fill uses the suggestions already in the model without
    /// asking it to recompute them.
    /// </summary>
    public EmailInfoViewModel(IEmailInfo model, IModelFactory modelFactory)
      : base(model, modelFactory) {
      IsInboundEmail = model.IsInboundEmail;
      From = new CrmSearchViewModel(Model.From) {IsSearchAllowed = true, ShowInlineSearchBox = false};
      To = CreateCollection(Model.To, To_CollectionItemChanged);
      CC = CreateCollection(Model.CC);
      Company = new CrmSearchViewModel(Model.Company) {IsSearchAllowed = true, ShowInlineSearchBox = false};
      Company.PropertyChanged += Company_PropertyChanged;

      SuggestionsForRelated = new CrmSuggestionViewModel();
      FillSuggestionsForRelatedFromModel(true);

      SuggestionsForRelated.SelectCrmEntityCommand = new RelayCommand<CrmEntity>(OneOfSuggestionsForRelatedWasSelected);
    }

    protected override bool Ok(Window window) {
      // Set before the base Ok runs, so the flag is in place by the time the dialog closes.
      Model.IsReadyToSync = true;
      return base.Ok(window);
    }

    #region Logic

    private void Company_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      // Other property notifications are ignored, so only a new selection triggers the reload,
      // which queries the model again.
      if (e.PropertyName != "Key") return;
      ReloadSuggestionsForRelated(true);
    }

    private void To_CollectionItemChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName != "Key") return;
      ReloadSuggestionsForRelated(true);
    }

    /// <summary>
    /// Adds a suggestion to Related and removes it from both suggestion lists. This is used both by
    /// the UI command and by the auto-selection in FillSuggestionsForRelatedFromModel.
    /// </summary>
    private void OneOfSuggestionsForRelatedWasSelected(CrmEntity parameter) {
      CrmEntity suggestion = parameter as CrmEntity;
      // Sets Key to the name, as AddToRelated also does, so suggested and browsed records are
      // displayed alike.
      suggestion.Set("Key", suggestion.Name);
      // Duplicates are matched on Id together with DatabaseGuid, so the same Id from another
      // database is still added; a duplicate stays in the suggestion lists.
      if (!Related.Any(r => r.Id == suggestion.Id && r.DatabaseGuid == suggestion.DatabaseGuid)) {
        Related.Add(suggestion);
        NotifyPropertyChanged("IsRelatedEmpty");
        SuggestionsForRelated.Suggestions.Remove(suggestion);
        SuggestionsForRelated.SearchResult.Remove(suggestion);
      }
    }

    /// <summary>
    /// Uses the sender for inbound mail and the first To entry for outbound mail. An absent entry
    /// or selection passes an empty string; for example, outbound mail with no recipients sends ""
    /// as fromId.
    /// </summary>
    private void ReloadSuggestionsForRelated(bool shouldAutoSelectSingleItem) {
      string fromId = string.Empty;
      CrmSearchViewModel entityVmFirst = IsInboundEmail ? From : To.FirstOrDefault();
      if (entityVmFirst != null) {
        if (entityVmFirst.Model.SelectedCrmEntity != null) {
          fromId = entityVmFirst.Model.SelectedCrmEntity.Id;
        }
      }

      string companyId = string.Empty;
      if (Company.Model.SelectedCrmEntity != null) {
        companyId = Company.Model.SelectedCrmEntity.Id;
      }

      Model.FillSuggestionsForRelated(fromId, companyId);
      FillSuggestionsForRelatedFromModel(shouldAutoSelectSingleItem);
    }

    /// <summary>
    /// Replaces the suggestion lists and search key with the model's current suggestions and stamps
    /// each with its position as "SuggestionIndex". With auto-selection on, each auto-detected
    /// suggestion goes through OneOfSuggestionsForRelatedWasSelected, which moves it into Related.
    /// </summary>
    private void FillSuggestionsForRelatedFromModel(bool shouldAutoSelectSingleItem) {
      SuggestionsForRelated.SearchResult.Clear();
      SuggestionsForRelated.Suggestions.Clear();
      SuggestionsForRelated.Key = string.Empty;
      for (int i = 0; i < Model.SuggestionsForRelated.Count; i++) {
        CrmEntity erSuggestionsForRelateds = Model.SuggestionsForRelated[i];
        erSuggestionsForRelateds.Set("SuggestionIndex", i);
        SuggestionsForRelated.Suggestions.Add(erSuggestionsForRelateds);
      }
      if (shouldAutoSelectSingleItem) {
        foreach (CrmEntity suggest in Model.GetAutoDetectedSuggestionsForRelated()) {
          OneOfSuggestionsForRelatedWasSelected(suggest);
        }
      }
    }

    /// <summary>
    /// The new entity is tagged with the current database guid, or null when none is chosen, before
    /// the model factory wraps it.
    /// </summary>
    private void CreateNewCompany() {
      try {
        var companyEntity = new CrmEntity();
        companyEntity.DatabaseGuid = CurrentDatabase.HasValue ? CurrentDatabase.Value.Key.ToString() : null;
        companyEntity.SetPredefineSourceName("Company");
        var companyModel = modelFactory.GetCrmEntityModel<ICompanyModel>(companyEntity);
        var companyVM = new CompanyViewModel(companyModel);

        var companyView = new CompanyView {DataContext = companyVM};
        companyView.ShowDialog();

        // The name is read back from the same entity object given to the model factory, so the
        // dialog's field values are expected on it.
        if (companyVM.IsCreated) {
          companyEntity.Name = PellaRel.Common.Utils.ToString((object)companyEntity.Get("CompanyName"));
          Company.SelectCrmEntity(companyEntity);
        }
      } catch (Exception exception) {
        // An AggregateException is flattened through ExceptionHelper; any other exception shows
        // only its Message.
        System.Windows.Forms.MessageBox.Show(
          (exception is AggregateException ? ExceptionHelper.ProcessAggregationException(exception as AggregateException) : exception.Message).
          ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
    }

    private void CreateNewPersonForFrom() {
      try {
        var entity = new CrmEntity();
        entity.DatabaseGuid = CurrentDatabase.HasValue ? CurrentDatabase.Value.Key.ToString() : null;
        entity.SetPredefineSourceName("Person");
        var model = modelFactory.GetCrmEntityModel<IPersonModel>(entity);
        // The person form is prefilled with the first email address of the current sender contact,
        // or an empty string if it has none.
        var firstEmail = (From.Entity as Contact).EmailAddressesEntries.FirstOrDefault();
        model.PrimaryEmail = firstEmail != null ? firstEmail.Email : String.Empty;
        var personViewModel = new PersonViewModel(model);
        var personView = new PersonView() {DataContext = personViewModel};
        personView.ShowDialog();

        if (personViewModel.IsCreated) {
          // The display name is built from the first name, last name and first email fields of the
          // entity the dialog filled.
          entity.Name = Contact.ConvertToCrmEntityName(
            PellaRel.Common.Utils.ToString((object)entity.Get("FirstName")),
            PellaRel.Common.Utils.ToString((object)entity.Get("LastName")),
            PellaRel.Common.Utils.ToString((object)entity.Get("Email1")));
          From.SelectCrmEntity(entity);
        }
      } catch (Exception exception) {
        System.Windows.Forms.MessageBox.Show(
          (exception is AggregateException ? ExceptionHelper.ProcessAggregationException(exception as AggregateException) : exception.Message).
          ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
    }

    private void AddToRelated() {
      // Tracks whether Begin fired without End, so the catch block raises End only in that case
      // and the two events stay paired.
      bool isLoadingRelatedToData = false;
      try {
        var view = new SelectRecordWindow();

        isLoadingRelatedToData = true;
        if (OnLoadingRelatedToDataBegin != null) {
          OnLoadingRelatedToDataBegin();
        }

        var searchModel = modelFactory.GetSearchModel(Model.CurrentDatabase.HasValue ? Model.CurrentDatabase.Value.Key.ToString()
                                                                                     : null, null);
        var browserViewModel = new BrowserViewModel(searchModel);
        view.DataContext = browserViewModel;

        isLoadingRelatedToData = false;
        // End is raised before ShowDialog, so the busy state does not stay up while the user picks
        // a record.
        if (OnLoadingRelatedToDataEnd != null) {
          OnLoadingRelatedToDataEnd();
        }

        view.ShowDialog();

        if (browserViewModel.IsSelected) {
          // The chosen URI is resolved through the same search model. A URI that cannot be found
          // is logged at debug level and nothing is added.
          searchModel.SelectCrmEntity(browserViewModel.SelectedUri);
          CrmEntity entity = searchModel.SelectedCrmEntity;

          if (entity != null) {
            entity.Set("Key", entity.Name);
            Related.Add(entity);
            NotifyPropertyChanged("IsRelatedEmpty");
          } else {
            log.Debug(string.Format("Entity '{0}' is not found in CRM by some reason.", browserViewModel.SelectedUri));
          }
        }
      } catch (Exception exception) {
        if (isLoadingRelatedToData && OnLoadingRelatedToDataEnd != null) {
          OnLoadingRelatedToDataEnd();
        }
        System.Windows.Forms.MessageBox.Show(
          (exception is AggregateException ? ExceptionHelper.ProcessAggregationException(exception as AggregateException) : exception.Message).
          ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
    }

    private void ClearRelated() {
      Related.Clear();
      NotifyPropertyChanged("IsRelatedEmpty");
      // Passes false so cleared items reappear as suggestions without being added back to Related
      // straight away.
      FillSuggestionsForRelatedFromModel(false);
    }

    /// <summary>
    /// The sender is read dynamically through its Item and ItemsCollection members. Removal happens
    /// only while the collection holds more than one entry, so the last To or CC entry always
    /// stays. Any failure, including a missing member on the dynamic object, is logged rather than
    /// shown.
    /// </summary>
    private void RemoveItem(object sender) {
      try {
        dynamic parameter = sender;
        CrmSearchViewModel vm = parameter.Item;
        ObservableCollection<CrmSearchViewModel> collection = parameter.ItemsCollection;
        if (vm != null && collection != null && collection.Count > 1) {
          var contact = vm.Model.Entity as Contact;

          // Reference comparison picks which address list on Model.Email to update; any other
          // collection only loses the view model.
          if (collection == this.To) {
            this.RemoveContactFromCollection(contact, Model.Email.To);
          } else if (collection == this.CC) {
            this.RemoveContactFromCollection(contact, Model.Email.CC);
          }

          collection.Remove(vm);
        }
      } catch (Exception exception) {
        log.Error(exception);
      }
    }

    /// <summary>
    /// Removes only the first address whose entry matches, by SameText, any of the contact's email
    /// addresses; addresses without an entry are skipped.
    /// </summary>
    private void RemoveContactFromCollection(Contact contact, IList<EmailAddress> emailAddresses) {
      var item = emailAddresses.Where(e => contact.EmailAddressesEntries.Any(ea => e.EmailAddressEntry != null && ea.Email.SameText(e.EmailAddressEntry.Email))).FirstOrDefault();
      if (item != null) {
        emailAddresses.Remove(item);
      }
    }

    #endregion

    #region Service methods

    /// <summary>
    /// Each entry allows search. Unlike From and Company, ShowInlineSearchBox is not set here. The
    /// handler is optional, and only To passes one.
    /// </summary>
    private ObservableCollection<CrmSearchViewModel> CreateCollection(
      IEnumerable<ICrmSearch> crmSeatchCollection,
      PropertyChangedEventHandler propertyChangedHandler = null) {

      var result = new ObservableCollection<CrmSearchViewModel>();

      foreach (var search in crmSeatchCollection) {
        var vm = new CrmSearchViewModel(search);
        vm.IsSearchAllowed = true;

        if (propertyChangedHandler != null) {
          vm.PropertyChanged += propertyChangedHandler;
        }

        result.Add(vm);
      }

      return result;
    }

    #endregion
  }
}
