/*
 * Hosts the Outlook add-in: a static Ninject kernel supplies an AddinModuleController, and the
 * designer-built ribbon tabs, command bars, context menus and form regions route their clicks and
 * Outlook application events to that controller. Startup captures the UI thread's task scheduler,
 * then Init registers the Outlook application, initializes the controller and applies the default
 * sidebar visibility; while the scheduler cannot be captured, a one-second timer retries. Explorer
 * selection changes are debounced by a 500 ms timer, and then the ribbon is recomputed from
 * whether the first selected item is a mail item. Most handlers catch and log exceptions so that a
 * failure does not reach Outlook, and COM objects fetched from Outlook are released in finally
 * blocks after use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Office = Microsoft.Office.Core;
using AddinExpress.MSO;
using AddinExpress.OL;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Context.Abstract;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Common.Helpers;
using System.Configuration;
using PellaRel.AddIn.Outlook.Forms;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using Ninject;
using Ninject.Syntax;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.AddIn.Outlook.ViewModels;
using System.Threading;
using System.Threading.Tasks;

namespace PellaRel.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Registered as a COM add-in under this Guid and ProgId; AddinRegister and AddinUnregister
    /// below run when RegAsm registers or unregisters the assembly.
    /// </summary>
    [Guid("30C032FA-96B6-4697-8BB5-070CAC011362")]
    [ProgId("PellaRel.AddIn.Outlook.AddinModule")]
    public class AddinModule : ADXAddinModule
    {
        /// <summary>
        /// Whether the selection counted as mail when the ribbon was last updated; it is null until
        /// RefreshExplorerRibbon first runs, so that first call always updates the controls.
        /// </summary>
        private bool? lastAllowEmailSyncing = null;
        /// <summary>
        /// Built once in the static constructor and shared by every instance and by GetInstance and
        /// GetViewModel; it stays null if building the kernel fails.
        /// </summary>
        static readonly IKernel kernel;
        /// <summary>
        /// Resolved from the kernel in the constructor and set to null on Quit, after which
        /// ExplorerActivate returns before calling it.
        /// </summary>
        public AddinModuleController Controller;
        /// <summary>
        /// Polls every 1000 ms until a UI-thread task scheduler can be captured, then Init runs.
        /// </summary>
        System.Windows.Forms.Timer mainThreadSetTimer;
        /// <summary>
        /// Fires once, 5000 ms after Init, to show the first-run view.
        /// </summary>
        System.Windows.Forms.Timer showFirstRunViewTimer;
        /// <summary>
        /// Set when the fatal-error check throws, so that check runs and throws on one explorer
        /// activation only.
        /// </summary>
        private bool fatalErrorWasShown;

        /// <summary>
        /// Debounces selection changes: each change restarts it, and only a tick after 500 ms
        /// without changes refreshes the ribbon.
        /// </summary>
        readonly System.Windows.Forms.Timer explorerSelectionChangeTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Runs before the first instance is created: it configures log4net, then builds the kernel
        /// from the add-in and storage modules. A failure is only logged, which leaves the kernel
        /// null, so the instance constructor's resolve fails and is logged there as well.
        /// </summary>
        static AddinModule()
        {
            try
            {
                log4net.Config.XmlConfigurator.Configure();

                // Set before any service is resolved from the kernel.
                Settings.IsWebVersion = true;

                AddinLog.LogToEventLog("Creating...");

                kernel = new StandardKernel(new AddinNinjectModule(), new PellaRel.Addin.Outlook.Storage.Cache.CacheStorageModule(), new PellaRel.Addin.Outlook.Storage.Outlook.OutlookStorageModule(), new PellaRel.Addin.Outlook.Storage.Crm.CrmStorageModule(), new PellaRel.Addin.Outlook.Storage.StorageModule());
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        public AddinModule()
        {
            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();

                // Creates the designer components, including the timers and ribbon controls that
                // the following lines and Controller_SettingsChanged use.
                InitializeComponent();

                // Both global handlers only log the exception as fatal.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                explorerSelectionChangeTimer.Interval = 500;
                explorerSelectionChangeTimer.Tick += explorerSelectionChangeTimer_Tick;

                // If the kernel could not be built, this fails, and the catch below leaves
                // Controller unset.
                Controller = kernel.Get<AddinModuleController>();
                Controller.SettingsChacnged += new Action(Controller_SettingsChanged);
                // The controller gets a factory rather than a single object, so each call produces
                // a fresh AddinAutoSyncFoldersEvents bound to this module.
                Controller.FolderEvents = () => CreateFolderEvents();
                // Called once directly so the calendar sync captions match the current settings
                // before any change event fires.
                Controller_SettingsChanged();

                AddinLog.LogToEventLog("Created.");
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        /// <summary>
        /// Designer-created ribbon, command bar and form-region components; InitializeComponent
        /// creates and wires them, and the handlers below change their Visible, Enabled and Caption
        /// at run time.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonContextMenu adxAddinRibbonPopup;
        private AddinExpress.MSO.ADXRibbonButton adxSyncEmailRibbonPopupButton;
        private AddinExpress.MSO.ADXRibbonMenuSeparator adxRibbonMenuSeparator1;
        /// <summary>
        /// Form region for the contact grid in contact folder views; adxrbShowHideContactList
        /// switches focus between it and the standard pane.
        /// </summary>
        private AddinExpress.OL.ADXOlFormsCollectionItem contactGrid;
        private AddinExpress.MSO.ADXRibbonCheckBox adxChbSyncBeforeSend;
        private AddinExpress.MSO.ADXOlExplorerCommandBar adxExplorerCommandBarPellaRel;
        private AddinExpress.MSO.ADXCommandBarButton adxcbShowHideSideBar;
        private AddinExpress.MSO.ADXCommandBarButton adxcbSyncEmailQuickSync;
        private AddinExpress.MSO.ADXCommandBarButton adxcbSyncEmailExplorer;
        private AddinExpress.MSO.ADXCommandBarButton adxcbSyncContactsAndCalendar;
        private AddinExpress.MSO.ADXOlExplorerMainMenu adxemmPellaRel;
        private AddinExpress.MSO.ADXCommandBarButton adxcbOptions;
        private AddinExpress.MSO.ADXCommandBarButton adxcbAbout;
        private AddinExpress.MSO.ADXCommandBarPopup adxCommandBarPopup1;
        /// <summary>
        /// Inline-response composer region; its ExplorerItemTypes is switched between Mail and None
        /// as inline responses open and close.
        /// </summary>
        private AddinExpress.OL.ADXOlFormsCollectionItem emailComposerRegion;
        private AddinExpress.MSO.ADXRibbonTab adxrtPellaRelForExplorer;
        private AddinExpress.MSO.ADXRibbonGroup adxrgSyncEmailForExplorer;
        private AddinExpress.MSO.ADXRibbonTab adxrtPellaRelForInspector;
        private AddinExpress.MSO.ADXRibbonTab adxrtPellaRelForExplorerCalendar;
        private AddinExpress.MSO.ADXRibbonGroup adxrgSyncEmailForExplorerCalendar;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncContactsAndCalendarForExplorer;
        private AddinExpress.MSO.ADXContextMenu adxAddinContextMenu;
        private AddinExpress.MSO.ADXCommandBarButton adxSyncCommandBarButton;
        private AddinExpress.MSO.ADXCommandBarButton adxcbCreateSupportTicket;
        private AddinExpress.MSO.ADXCommandBarButton adxcbCreateOpportunity;
        private AddinExpress.MSO.ADXCommandBarButton adxcbCreateTask;
        private AddinExpress.MSO.ADXRibbonButton adxSyncToTECRMRibbonPopupButton;
        private AddinExpress.MSO.ADXRibbonButton adxSyncQuickSycnEmailRibbonPopupButton;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncEmailIForInspector;
        private AddinExpress.OL.ADXOlFormsManager adxOlFormsManager;
        private AddinExpress.MSO.ADXRibbonTab adxrtPellaRel;
        private AddinExpress.MSO.ADXRibbonGroup adxrgGeneral;
        private AddinExpress.MSO.ADXRibbonButton adxrbOptions;
        private AddinExpress.MSO.ADXRibbonButton adxrbAbout;
        private AddinExpress.MSO.ADXRibbonMenu adxrmMore;
        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookEvents;
        private AddinExpress.MSO.ADXRibbonButton adxrbScanMailbox;
        private AddinExpress.MSO.ADXRibbonButton adxrbShowHideContactList;
        private AddinExpress.MSO.ADXRibbonGroup adxrgMark;
        private AddinExpress.MSO.ADXRibbonButton adxrbMarkAsPersonal;
        private AddinExpress.MSO.ADXRibbonButton adxrbMarkAsBusiness;
        private AddinExpress.MSO.ADXRibbonButton adxrbMarkAsUnknown;
        private System.Windows.Forms.ImageList imageList;
        private AddinExpress.MSO.ADXRibbonGroup adxrgSyncMeeting;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncMeeting;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncMeetingAttachments;
        private AddinExpress.MSO.ADXRibbonGroup adxrgEmptyMeeting;
        private AddinExpress.MSO.ADXRibbonDropDown adxrddMeetingRelatedConversation;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingCRM;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingCRMConsulting;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingCRMInstalling;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingCRMUpdating;
        private AddinExpress.MSO.ADXRibbonDropDown adxrddMeetingMeetingType;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingTypeMeeting;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingTypeMeetingA;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingTypeMeetingB;
        private AddinExpress.MSO.ADXRibbonItem adxrbMeetingTypeC;
        private AddinExpress.MSO.ADXRibbonButton adxrbScanMailboxFullScan;
        private AddinExpress.MSO.ADXRibbonGroup adxrgSyncEmailForInspector;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncEmailForExplorer;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncEmailAttachmentsForInspector;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateSupportTicketForInspector;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateOpportunityForInspector;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateTaskForInspector;
        private AddinExpress.MSO.ADXRibbonButton adxrbShowHideSideBarForInspector;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncEmailAttachmentsForExplorer;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateSupportTicketForExplorer;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateOpportunityForExplorer;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateTaskForExplorer;
        private AddinExpress.MSO.ADXRibbonButton adxrbShowHideSideBarForExplorer;
        private AddinExpress.MSO.ADXRibbonGroup adxrgEmptyEmail;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailCreateProject;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailAddNote;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailAddMeeting;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton6;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailOpenInCRM;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailTagContact;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailAddToTargetList;
        private AddinExpress.MSO.ADXRibbonButton adxrbEmailTemplates;
        private AddinExpress.MSO.ADXRibbonGroup adxrgEmptyEmail2;
        private AddinExpress.MSO.ADXRibbonCheckBox adxrcbEmailAutoSyncThisConversation;
        private AddinExpress.MSO.ADXRibbonCheckBox adxrcbEmailAutoSyncMessagesFromThisSender;
        private AddinExpress.MSO.ADXRibbonCheckBox adxrcbEmailShowSidebarInEmailBody;
        private AddinExpress.MSO.ADXRibbonCheckBox adxrcbEmailSyncToCRM;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncEmailQuickSyncForExplorer;
        private AddinExpress.MSO.ADXRibbonButton adxrbSyncContactsAndCalendarForExplorerCalendar;
        private AddinExpress.MSO.ADXRibbonGroup adxrgMerge;
        private AddinExpress.MSO.ADXRibbonButton adxrbMergeMergeContacts;
        private AddinExpress.MSO.ADXRibbonGroup adxrgEmptyContactEditor;
        private AddinExpress.MSO.ADXRibbonCheckBox adxrcbEmptyContactEditorSycnEmailTo;
        private AddinExpress.MSO.ADXRibbonCheckBox adxrcbEmptyContactEditorSyncEmailsFrom;
        /// <summary>
        /// Sidebar form region for mail and contact explorers and for mail inspectors;
        /// GetSideBarForms enumerates its instances.
        /// </summary>
        private AddinExpress.OL.ADXOlFormsCollectionItem sidebarFormCollection;

        // Required by Designer
        private System.ComponentModel.IContainer components;

        // NOTE: The following procedure is required by the Designer
        // It can be modified using the Designer.  
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.adxOlFormsManager = new AddinExpress.OL.ADXOlFormsManager(this.components);
            this.sidebarFormCollection = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.contactGrid = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.emailComposerRegion = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.adxrtPellaRel = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxrgGeneral = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbShowHideContactList = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrmMore = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxrbScanMailbox = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbScanMailboxFullScan = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbOptions = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbAbout = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrgMark = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbMarkAsPersonal = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.adxrbMarkAsBusiness = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbMarkAsUnknown = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrgMerge = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbMergeMergeContacts = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrgSyncMeeting = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbSyncMeeting = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbSyncMeetingAttachments = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrgEmptyMeeting = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrddMeetingRelatedConversation = new AddinExpress.MSO.ADXRibbonDropDown(this.components);
            this.adxrbMeetingCRM = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrbMeetingCRMConsulting = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrbMeetingCRMInstalling = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrbMeetingCRMUpdating = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrddMeetingMeetingType = new AddinExpress.MSO.ADXRibbonDropDown(this.components);
            this.adxrbMeetingTypeMeeting = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrbMeetingTypeMeetingA = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrbMeetingTypeMeetingB = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrbMeetingTypeC = new AddinExpress.MSO.ADXRibbonItem(this.components);
            this.adxrgEmptyEmail = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbEmailCreateProject = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailAddNote = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailAddMeeting = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton6 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailOpenInCRM = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailTagContact = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailAddToTargetList = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailTemplates = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxChbSyncBeforeSend = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrgEmptyEmail2 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrcbEmailAutoSyncThisConversation = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrcbEmailAutoSyncMessagesFromThisSender = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrcbEmailShowSidebarInEmailBody = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrcbEmailSyncToCRM = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrgEmptyContactEditor = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrcbEmptyContactEditorSycnEmailTo = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrcbEmptyContactEditorSyncEmailsFrom = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxrgSyncEmailForInspector = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbSyncEmailIForInspector = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbSyncEmailAttachmentsForInspector = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailCreateSupportTicketForInspector = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailCreateOpportunityForInspector = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailCreateTaskForInspector = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbShowHideSideBarForInspector = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbSyncEmailAttachmentsForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailCreateSupportTicketForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailCreateOpportunityForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbEmailCreateTaskForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbShowHideSideBarForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbSyncEmailQuickSyncForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbSyncEmailForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrbSyncContactsAndCalendarForExplorerCalendar = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            this.adxAddinRibbonPopup = new AddinExpress.MSO.ADXRibbonContextMenu(this.components);
            this.adxRibbonMenuSeparator1 = new AddinExpress.MSO.ADXRibbonMenuSeparator(this.components);
            this.adxSyncQuickSycnEmailRibbonPopupButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxSyncEmailRibbonPopupButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxSyncToTECRMRibbonPopupButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.mainThreadSetTimer = new System.Windows.Forms.Timer(this.components);
            this.showFirstRunViewTimer = new System.Windows.Forms.Timer(this.components);
            this.adxExplorerCommandBarPellaRel = new AddinExpress.MSO.ADXOlExplorerCommandBar(this.components);
            this.adxcbShowHideSideBar = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbSyncEmailQuickSync = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbSyncEmailExplorer = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbSyncContactsAndCalendar = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbCreateSupportTicket = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbCreateOpportunity = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbCreateTask = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxemmPellaRel = new AddinExpress.MSO.ADXOlExplorerMainMenu(this.components);
            this.adxCommandBarPopup1 = new AddinExpress.MSO.ADXCommandBarPopup(this.components);
            this.adxcbOptions = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxcbAbout = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxrtPellaRelForExplorer = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxrgSyncEmailForExplorer = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxrbSyncContactsAndCalendarForExplorer = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxrtPellaRelForInspector = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxrtPellaRelForExplorerCalendar = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxrgSyncEmailForExplorerCalendar = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxAddinContextMenu = new AddinExpress.MSO.ADXContextMenu(this.components);
            this.adxSyncCommandBarButton = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            // 
            // adxOlFormsManager
            // 
            this.adxOlFormsManager.Items.Add(this.sidebarFormCollection);
            this.adxOlFormsManager.Items.Add(this.contactGrid);
            this.adxOlFormsManager.Items.Add(this.emailComposerRegion);
            this.adxOlFormsManager.SetOwner(this);
            // 
            // sidebarFormCollection
            // 
            this.sidebarFormCollection.AlwaysShowHeader = false;
            this.sidebarFormCollection.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.OL.ADXOlExplorerItemTypes.olExplorerItemContact;
            this.sidebarFormCollection.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.olAllMailFields;
            this.sidebarFormCollection.FormClassName = "PellaRel.AddIn.Outlook.Forms.SidebarForm";
            this.sidebarFormCollection.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.olInspectorItemMail | AddinExpress.OL.ADXOlInspectorItemTypes.olInspectorItemMailInlineResponse;
            this.sidebarFormCollection.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.olInspectorDefault;
            this.sidebarFormCollection.InspectorMode = AddinExpress.OL.ADXOlInspectorMode.olInspectorEdit;
            // 
            // contactGrid
            // 
            this.contactGrid.AlwaysShowHeader = true;
            this.contactGrid.Cached = AddinExpress.OL.ADXOlCachingStrategy.olAlwaysCache;
            this.contactGrid.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.olExplorerItemContact;
            this.contactGrid.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.olFolderFields;
            this.contactGrid.FormClassName = "PellaRel.AddIn.Outlook.Forms.ContactGridForm";
            // 
            // emailComposerRegion
            // 
            this.emailComposerRegion.Cached = AddinExpress.OL.ADXOlCachingStrategy.olAlwaysCreate;
            this.emailComposerRegion.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.olMailReadingPaneReplyForward;
            this.emailComposerRegion.FormClassName = "PellaRel.AddIn.Outlook.Forms.EmailComposerRegionForm";
            this.emailComposerRegion.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.olInspectorItemMailInlineResponse;
            this.emailComposerRegion.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.olInspectorTrueForm;
            this.emailComposerRegion.InspectorMode = AddinExpress.OL.ADXOlInspectorMode.olInspectorInspect;
            this.emailComposerRegion.IsHiddenStateAllowed = false;
            this.emailComposerRegion.IsMinimizedStateAllowed = false;
            this.emailComposerRegion.RegionBorder = AddinExpress.OL.ADXRegionBorderStyle.olBorderNone;
            this.emailComposerRegion.Splitter = AddinExpress.OL.ADXOlSplitterBehavior.olSplitterNone;
            // 
            // adxrtPellaRel
            // 
            this.adxrtPellaRel.Caption = "PellaRel";
            this.adxrtPellaRel.Controls.Add(this.adxrgGeneral);
            this.adxrtPellaRel.Controls.Add(this.adxrgMark);
            this.adxrtPellaRel.Controls.Add(this.adxrgMerge);
            this.adxrtPellaRel.Controls.Add(this.adxrgSyncMeeting);
            this.adxrtPellaRel.Controls.Add(this.adxrgEmptyMeeting);
            this.adxrtPellaRel.Controls.Add(this.adxrgEmptyEmail);
            this.adxrtPellaRel.Controls.Add(this.adxrgEmptyEmail2);
            this.adxrtPellaRel.Controls.Add(this.adxrgEmptyContactEditor);
            this.adxrtPellaRel.Id = "adxRibbonTab_367936f5c21c40a4a9498de4aaf93413";
            this.adxrtPellaRel.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrgGeneral
            // 
            this.adxrgGeneral.Caption = "General";
            this.adxrgGeneral.Controls.Add(this.adxrbShowHideContactList);
            this.adxrgGeneral.Controls.Add(this.adxrmMore);
            this.adxrgGeneral.Controls.Add(this.adxrbOptions);
            this.adxrgGeneral.Controls.Add(this.adxrbAbout);
            this.adxrgGeneral.Id = "adxRibbonGroup_faebccebcf5d4543b0c94e8e2e704bb5";
            this.adxrgGeneral.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgGeneral.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrbShowHideContactList
            // 
            this.adxrbShowHideContactList.Caption = "Show/Hide Contact List";
            this.adxrbShowHideContactList.Id = "adxRibbonButton_0ce71ab4eca84aebb298791cad498011";
            this.adxrbShowHideContactList.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbShowHideContactList.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbShowHideContactList.Visible = false;
            this.adxrbShowHideContactList.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbShowHideContactList_OnClick);
            // 
            // adxrmMore
            // 
            this.adxrmMore.Caption = "More";
            this.adxrmMore.Controls.Add(this.adxrbScanMailbox);
            this.adxrmMore.Controls.Add(this.adxrbScanMailboxFullScan);
            this.adxrmMore.Id = "adxRibbonMenu_a9c6fd6458314e109788593b8a4fe7ad";
            this.adxrmMore.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrmMore.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrbScanMailbox
            // 
            this.adxrbScanMailbox.Caption = "Scan Mailbox";
            this.adxrbScanMailbox.Id = "adxRibbonButton_678977c0544740c992fe03ef3cc2c9a9";
            this.adxrbScanMailbox.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbScanMailbox.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbScanMailbox.Visible = false;
            this.adxrbScanMailbox.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbScanMailbox_OnClick);
            // 
            // adxrbScanMailboxFullScan
            // 
            this.adxrbScanMailboxFullScan.Caption = "Scan Mailbox (full scan)";
            this.adxrbScanMailboxFullScan.Id = "adxRibbonButton_02462f604dcf4a22b360f8cdf2950f6c";
            this.adxrbScanMailboxFullScan.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbScanMailboxFullScan.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbScanMailboxFullScan.Visible = false;
            this.adxrbScanMailboxFullScan.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbScanMailboxFullScan_OnClick);
            // 
            // adxrbOptions
            // 
            this.adxrbOptions.Caption = "Options";
            this.adxrbOptions.Id = "adxRibbonButton_97e2db73984b4237ab65164c653e1ecd";
            this.adxrbOptions.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbOptions.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbOptions.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbOptions_OnClick);
            // 
            // adxrbAbout
            // 
            this.adxrbAbout.Caption = "About";
            this.adxrbAbout.Id = "adxRibbonButton_1ee978c1704846399f13f026c3fb9e16";
            this.adxrbAbout.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbAbout.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbAbout.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbAbout_OnClick);
            // 
            // adxrgMark
            // 
            this.adxrgMark.Caption = "Mark";
            this.adxrgMark.Controls.Add(this.adxrbMarkAsPersonal);
            this.adxrgMark.Controls.Add(this.adxrbMarkAsBusiness);
            this.adxrgMark.Controls.Add(this.adxrbMarkAsUnknown);
            this.adxrgMark.Id = "adxRibbonGroup_5f8af8350d6045d6922b9914156ec371";
            this.adxrgMark.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgMark.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgMark.Visible = false;
            // 
            // adxrbMarkAsPersonal
            // 
            this.adxrbMarkAsPersonal.Caption = "Mark as Personal";
            this.adxrbMarkAsPersonal.Id = "adxRibbonButton_MarkAsPersonal";
            this.adxrbMarkAsPersonal.Image = 1;
            this.adxrbMarkAsPersonal.ImageList = this.imageList;
            this.adxrbMarkAsPersonal.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbMarkAsPersonal.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbMarkAsPersonal.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbMarkAs_OnClick);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "ShowHideSideBar.png");
            this.imageList.Images.SetKeyName(1, "MarkAsPersonal.png");
            this.imageList.Images.SetKeyName(2, "MarkAsBusiness.png");
            this.imageList.Images.SetKeyName(3, "MarkAsUnknown.png");
            this.imageList.Images.SetKeyName(4, "SyncMeeting.png");
            this.imageList.Images.SetKeyName(5, "SyncAttachments.png");
            this.imageList.Images.SetKeyName(6, "SyncEmail.png");
            this.imageList.Images.SetKeyName(7, "CreateProject.png");
            this.imageList.Images.SetKeyName(8, "CreateSupportTicket.png");
            this.imageList.Images.SetKeyName(9, "CreateOpportunity.png");
            this.imageList.Images.SetKeyName(10, "AddNote.png");
            this.imageList.Images.SetKeyName(11, "AddMeeting.png");
            this.imageList.Images.SetKeyName(12, "AddCall.png");
            this.imageList.Images.SetKeyName(13, "OpenInCRM.png");
            this.imageList.Images.SetKeyName(14, "TagContact.png");
            this.imageList.Images.SetKeyName(15, "AddToTargetList.png");
            this.imageList.Images.SetKeyName(16, "Templates.png");
            this.imageList.Images.SetKeyName(17, "QuickSyncEmails.png");
            this.imageList.Images.SetKeyName(18, "SyncContacts.png");
            this.imageList.Images.SetKeyName(19, "SyncCalendar.png");
            this.imageList.Images.SetKeyName(20, "MergeContacts.png");
            this.imageList.Images.SetKeyName(21, "Refresh.png");
            this.imageList.Images.SetKeyName(22, "CreateTask.png");
            // 
            // adxrbMarkAsBusiness
            // 
            this.adxrbMarkAsBusiness.Caption = "Mark as Business";
            this.adxrbMarkAsBusiness.Id = "adxRibbonButton_MarkAsBusiness";
            this.adxrbMarkAsBusiness.Image = 2;
            this.adxrbMarkAsBusiness.ImageList = this.imageList;
            this.adxrbMarkAsBusiness.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbMarkAsBusiness.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbMarkAsBusiness.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbMarkAs_OnClick);
            // 
            // adxrbMarkAsUnknown
            // 
            this.adxrbMarkAsUnknown.Caption = "Mark as Unknown";
            this.adxrbMarkAsUnknown.Id = "adxRibbonButton_MarkAsUnkown";
            this.adxrbMarkAsUnknown.Image = 3;
            this.adxrbMarkAsUnknown.ImageList = this.imageList;
            this.adxrbMarkAsUnknown.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbMarkAsUnknown.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbMarkAsUnknown.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbMarkAs_OnClick);
            // 
            // adxrgMerge
            // 
            this.adxrgMerge.Caption = "Merge";
            this.adxrgMerge.Controls.Add(this.adxrbMergeMergeContacts);
            this.adxrgMerge.Id = "adxRibbonGroup_85a88e7a15604988ae9b0d86a83f4349";
            this.adxrgMerge.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgMerge.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgMerge.Visible = false;
            // 
            // adxrbMergeMergeContacts
            // 
            this.adxrbMergeMergeContacts.Caption = "Merge Contacts";
            this.adxrbMergeMergeContacts.Id = "adxRibbonButton_2d93c78d2b804ee7bd63187095c7a757";
            this.adxrbMergeMergeContacts.Image = 20;
            this.adxrbMergeMergeContacts.ImageList = this.imageList;
            this.adxrbMergeMergeContacts.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbMergeMergeContacts.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbMergeMergeContacts.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbMergeMergeContacts_OnClick);
            // 
            // adxrgSyncMeeting
            // 
            this.adxrgSyncMeeting.Caption = "Synchronization";
            this.adxrgSyncMeeting.Controls.Add(this.adxrbSyncMeeting);
            this.adxrgSyncMeeting.Controls.Add(this.adxrbSyncMeetingAttachments);
            this.adxrgSyncMeeting.Id = "adxRibbonGroup_e41610c7ef584fe88e913a0d334dee07";
            this.adxrgSyncMeeting.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgSyncMeeting.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgSyncMeeting.Visible = false;
            // 
            // adxrbSyncMeeting
            // 
            this.adxrbSyncMeeting.Caption = "Sync Meeting";
            this.adxrbSyncMeeting.Id = "adxRibbonButton_e810dc9ce67e4fc3bdbeb294e28dd6a8";
            this.adxrbSyncMeeting.Image = 4;
            this.adxrbSyncMeeting.ImageList = this.imageList;
            this.adxrbSyncMeeting.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncMeeting.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrbSyncMeetingAttachments
            // 
            this.adxrbSyncMeetingAttachments.Caption = "Sync Attachments";
            this.adxrbSyncMeetingAttachments.Id = "adxRibbonButton_8764bbf3613f493fa0fb8650f60fcca8";
            this.adxrbSyncMeetingAttachments.Image = 5;
            this.adxrbSyncMeetingAttachments.ImageList = this.imageList;
            this.adxrbSyncMeetingAttachments.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncMeetingAttachments.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrgEmptyMeeting
            // 
            this.adxrgEmptyMeeting.Controls.Add(this.adxrddMeetingRelatedConversation);
            this.adxrgEmptyMeeting.Controls.Add(this.adxrddMeetingMeetingType);
            this.adxrgEmptyMeeting.Id = "adxRibbonGroup_cacb10f7c4534034adc8d876965e6e1c";
            this.adxrgEmptyMeeting.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgEmptyMeeting.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgEmptyMeeting.Visible = false;
            // 
            // adxrddMeetingRelatedConversation
            // 
            this.adxrddMeetingRelatedConversation.Caption = "Related Conversation";
            this.adxrddMeetingRelatedConversation.Id = "adxRibbonDropDown_deec85064426429c850e7cb1094fc53c";
            this.adxrddMeetingRelatedConversation.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrddMeetingRelatedConversation.Items.Add(this.adxrbMeetingCRM);
            this.adxrddMeetingRelatedConversation.Items.Add(this.adxrbMeetingCRMConsulting);
            this.adxrddMeetingRelatedConversation.Items.Add(this.adxrbMeetingCRMInstalling);
            this.adxrddMeetingRelatedConversation.Items.Add(this.adxrbMeetingCRMUpdating);
            this.adxrddMeetingRelatedConversation.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrbMeetingCRM
            // 
            this.adxrbMeetingCRM.Caption = "CRM";
            this.adxrbMeetingCRM.Id = "adxRibbonItem_97b35e7558a74630a547c9fa789fc073";
            this.adxrbMeetingCRM.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrbMeetingCRMConsulting
            // 
            this.adxrbMeetingCRMConsulting.Caption = "CRM Consulting";
            this.adxrbMeetingCRMConsulting.Id = "adxRibbonItem_dbcb57bd97644816a5da58b7a525229e";
            this.adxrbMeetingCRMConsulting.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrbMeetingCRMInstalling
            // 
            this.adxrbMeetingCRMInstalling.Caption = "CRM Installing";
            this.adxrbMeetingCRMInstalling.Id = "adxRibbonItem_0730f00079e14bb48c7261e673d914e9";
            this.adxrbMeetingCRMInstalling.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrbMeetingCRMUpdating
            // 
            this.adxrbMeetingCRMUpdating.Caption = "CRM Updating";
            this.adxrbMeetingCRMUpdating.Id = "adxRibbonItem_9893cdba73ee42348d27ddf8af276f43";
            this.adxrbMeetingCRMUpdating.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrddMeetingMeetingType
            // 
            this.adxrddMeetingMeetingType.Caption = "Metting Type             ";
            this.adxrddMeetingMeetingType.Id = "adxRibbonDropDown_ab1abb1dbea74facb90d0b4d82dda050";
            this.adxrddMeetingMeetingType.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrddMeetingMeetingType.Items.Add(this.adxrbMeetingTypeMeeting);
            this.adxrddMeetingMeetingType.Items.Add(this.adxrbMeetingTypeMeetingA);
            this.adxrddMeetingMeetingType.Items.Add(this.adxrbMeetingTypeMeetingB);
            this.adxrddMeetingMeetingType.Items.Add(this.adxrbMeetingTypeC);
            this.adxrddMeetingMeetingType.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrbMeetingTypeMeeting
            // 
            this.adxrbMeetingTypeMeeting.Caption = "Meeting";
            this.adxrbMeetingTypeMeeting.Id = "adxRibbonItem_c55761544c5c476bbe965f16ce0eae8f";
            this.adxrbMeetingTypeMeeting.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrbMeetingTypeMeetingA
            // 
            this.adxrbMeetingTypeMeetingA.Caption = "Meeting A";
            this.adxrbMeetingTypeMeetingA.Id = "adxRibbonItem_f8bda32d55094bf0b0ed49123a3b0b31";
            this.adxrbMeetingTypeMeetingA.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrbMeetingTypeMeetingB
            // 
            this.adxrbMeetingTypeMeetingB.Caption = "Meeting B";
            this.adxrbMeetingTypeMeetingB.Id = "adxRibbonItem_19f9031cb60b4d2e8c00ba578037b99a";
            this.adxrbMeetingTypeMeetingB.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrbMeetingTypeC
            // 
            this.adxrbMeetingTypeC.Caption = "Meeting C";
            this.adxrbMeetingTypeC.Id = "adxRibbonItem_f658b77c8c07472d94eff9864f62a6b9";
            this.adxrbMeetingTypeC.ImageTransparentColor = System.Drawing.Color.Transparent;
            // 
            // adxrgEmptyEmail
            // 
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailCreateProject);
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailAddNote);
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailAddMeeting);
            this.adxrgEmptyEmail.Controls.Add(this.adxRibbonButton6);
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailOpenInCRM);
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailTagContact);
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailAddToTargetList);
            this.adxrgEmptyEmail.Controls.Add(this.adxrbEmailTemplates);
            this.adxrgEmptyEmail.Controls.Add(this.adxChbSyncBeforeSend);
            this.adxrgEmptyEmail.Id = "adxRibbonGroup_f51ebf1c363b41c6913351192d68ff55";
            this.adxrgEmptyEmail.ImageList = this.imageList;
            this.adxrgEmptyEmail.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgEmptyEmail.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgEmptyEmail.Visible = false;
            // 
            // adxrbEmailCreateProject
            // 
            this.adxrbEmailCreateProject.Caption = "Create Project";
            this.adxrbEmailCreateProject.Id = "adxRibbonButton_7c7325f0a7c24b9cb997d845d2288dfd";
            this.adxrbEmailCreateProject.Image = 7;
            this.adxrbEmailCreateProject.ImageList = this.imageList;
            this.adxrbEmailCreateProject.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateProject.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailCreateProject.Visible = false;
            // 
            // adxrbEmailAddNote
            // 
            this.adxrbEmailAddNote.Caption = "Add Note";
            this.adxrbEmailAddNote.Id = "adxRibbonButton_4b07bdfa99e142d0992af22b7788ba8e";
            this.adxrbEmailAddNote.Image = 10;
            this.adxrbEmailAddNote.ImageList = this.imageList;
            this.adxrbEmailAddNote.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailAddNote.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailAddNote.Visible = false;
            // 
            // adxrbEmailAddMeeting
            // 
            this.adxrbEmailAddMeeting.Caption = "Add Meeting";
            this.adxrbEmailAddMeeting.Id = "adxRibbonButton_331f6a0f404e484eaf587749ef2f4101";
            this.adxrbEmailAddMeeting.Image = 11;
            this.adxrbEmailAddMeeting.ImageList = this.imageList;
            this.adxrbEmailAddMeeting.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailAddMeeting.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailAddMeeting.Visible = false;
            // 
            // adxRibbonButton6
            // 
            this.adxRibbonButton6.Caption = "Add Call";
            this.adxRibbonButton6.Id = "adxRibbonButton_b00405438221409ea8aa35b4a5891e9c";
            this.adxRibbonButton6.Image = 12;
            this.adxRibbonButton6.ImageList = this.imageList;
            this.adxRibbonButton6.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton6.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton6.Visible = false;
            // 
            // adxrbEmailOpenInCRM
            // 
            this.adxrbEmailOpenInCRM.Caption = "Open In CRM";
            this.adxrbEmailOpenInCRM.Id = "adxRibbonButton_bc289ebb7877421a8bcca7501ecedbd7";
            this.adxrbEmailOpenInCRM.Image = 13;
            this.adxrbEmailOpenInCRM.ImageList = this.imageList;
            this.adxrbEmailOpenInCRM.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailOpenInCRM.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailOpenInCRM.Visible = false;
            // 
            // adxrbEmailTagContact
            // 
            this.adxrbEmailTagContact.Caption = "Tag Contact";
            this.adxrbEmailTagContact.Id = "adxRibbonButton_c4beb212413846a191f40de42a97a1fe";
            this.adxrbEmailTagContact.Image = 14;
            this.adxrbEmailTagContact.ImageList = this.imageList;
            this.adxrbEmailTagContact.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailTagContact.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailTagContact.Visible = false;
            // 
            // adxrbEmailAddToTargetList
            // 
            this.adxrbEmailAddToTargetList.Caption = "Add to Target List";
            this.adxrbEmailAddToTargetList.Id = "adxRibbonButton_ad7092bf868048b59a49ad0eb9cb2c0b";
            this.adxrbEmailAddToTargetList.Image = 15;
            this.adxrbEmailAddToTargetList.ImageList = this.imageList;
            this.adxrbEmailAddToTargetList.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailAddToTargetList.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailAddToTargetList.Visible = false;
            // 
            // adxrbEmailTemplates
            // 
            this.adxrbEmailTemplates.Caption = "Templates";
            this.adxrbEmailTemplates.Id = "adxRibbonButton_f93ca07cc80546a1bfb54fe25675e3d4";
            this.adxrbEmailTemplates.Image = 16;
            this.adxrbEmailTemplates.ImageList = this.imageList;
            this.adxrbEmailTemplates.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailTemplates.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailTemplates.Visible = false;
            // 
            // adxChbSyncBeforeSend
            // 
            this.adxChbSyncBeforeSend.Caption = "Sync Before Send";
            this.adxChbSyncBeforeSend.Id = "adxRibbonCheckBox_dcc2f237dcd4463eb9fdb30fde1e87ee";
            this.adxChbSyncBeforeSend.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxChbSyncBeforeSend.Visible = false;
            // 
            // adxrgEmptyEmail2
            // 
            this.adxrgEmptyEmail2.Controls.Add(this.adxrcbEmailAutoSyncThisConversation);
            this.adxrgEmptyEmail2.Controls.Add(this.adxrcbEmailAutoSyncMessagesFromThisSender);
            this.adxrgEmptyEmail2.Controls.Add(this.adxrcbEmailShowSidebarInEmailBody);
            this.adxrgEmptyEmail2.Controls.Add(this.adxrcbEmailSyncToCRM);
            this.adxrgEmptyEmail2.Id = "adxRibbonGroup_927490b6e04f4e88816ac6f097e257e5";
            this.adxrgEmptyEmail2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgEmptyEmail2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgEmptyEmail2.Visible = false;
            // 
            // adxrcbEmailAutoSyncThisConversation
            // 
            this.adxrcbEmailAutoSyncThisConversation.Caption = "Auto Sync this conversation";
            this.adxrcbEmailAutoSyncThisConversation.Id = "adxRibbonCheckBox_faf34f9585db406589596a9b988ecfea";
            this.adxrcbEmailAutoSyncThisConversation.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrcbEmailAutoSyncMessagesFromThisSender
            // 
            this.adxrcbEmailAutoSyncMessagesFromThisSender.Caption = "Auto Sync message from this sender";
            this.adxrcbEmailAutoSyncMessagesFromThisSender.Id = "adxRibbonCheckBox_64788e1566fc498ab38d0ff93a4991da";
            this.adxrcbEmailAutoSyncMessagesFromThisSender.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrcbEmailShowSidebarInEmailBody
            // 
            this.adxrcbEmailShowSidebarInEmailBody.Caption = "Show Sidebar in email body";
            this.adxrcbEmailShowSidebarInEmailBody.Id = "adxRibbonCheckBox_79433cab6d35474f96cefc245a2ef230";
            this.adxrcbEmailShowSidebarInEmailBody.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrcbEmailSyncToCRM
            // 
            this.adxrcbEmailSyncToCRM.Caption = "Sync to CRM";
            this.adxrcbEmailSyncToCRM.Id = "adxRibbonCheckBox_12b9886942ca43748aa16a25388c60a9";
            this.adxrcbEmailSyncToCRM.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrgEmptyContactEditor
            // 
            this.adxrgEmptyContactEditor.Controls.Add(this.adxrcbEmptyContactEditorSycnEmailTo);
            this.adxrgEmptyContactEditor.Controls.Add(this.adxrcbEmptyContactEditorSyncEmailsFrom);
            this.adxrgEmptyContactEditor.Id = "adxRibbonGroup_f1a849b13f3644ad8a9315af3a6f7017";
            this.adxrgEmptyContactEditor.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgEmptyContactEditor.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrgEmptyContactEditor.Visible = false;
            // 
            // adxrcbEmptyContactEditorSycnEmailTo
            // 
            this.adxrcbEmptyContactEditorSycnEmailTo.Caption = "Allways Sync emails to this contact";
            this.adxrcbEmptyContactEditorSycnEmailTo.Id = "adxRibbonCheckBox_d66c0c98010246938d662fccc4f60176";
            this.adxrcbEmptyContactEditorSycnEmailTo.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrcbEmptyContactEditorSyncEmailsFrom
            // 
            this.adxrcbEmptyContactEditorSyncEmailsFrom.Caption = "Allways Sync email from this contact";
            this.adxrcbEmptyContactEditorSyncEmailsFrom.Id = "adxRibbonCheckBox_5e846939bbaf4b8e9cac886991401b95";
            this.adxrcbEmptyContactEditorSyncEmailsFrom.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrgSyncEmailForInspector
            // 
            this.adxrgSyncEmailForInspector.Caption = "PellaRel CRM";
            this.adxrgSyncEmailForInspector.Controls.Add(this.adxrbSyncEmailIForInspector);
            this.adxrgSyncEmailForInspector.Controls.Add(this.adxrbSyncEmailAttachmentsForInspector);
            this.adxrgSyncEmailForInspector.Controls.Add(this.adxrbEmailCreateSupportTicketForInspector);
            this.adxrgSyncEmailForInspector.Controls.Add(this.adxrbEmailCreateOpportunityForInspector);
            this.adxrgSyncEmailForInspector.Controls.Add(this.adxrbEmailCreateTaskForInspector);
            this.adxrgSyncEmailForInspector.Controls.Add(this.adxrbShowHideSideBarForInspector);
            this.adxrgSyncEmailForInspector.Id = "adxRibbonGroup_bd47d4a014524e9bbd24fc5f229a0d63";
            this.adxrgSyncEmailForInspector.ImageList = this.imageList;
            this.adxrgSyncEmailForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgSyncEmailForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            // 
            // adxrbSyncEmailIForInspector
            // 
            this.adxrbSyncEmailIForInspector.Caption = "Sync Email";
            this.adxrbSyncEmailIForInspector.Id = "adxRibbonButton_e3b72fdc9d5643759f0114c6a80be6ba";
            this.adxrbSyncEmailIForInspector.Image = 6;
            this.adxrbSyncEmailIForInspector.ImageList = this.imageList;
            this.adxrbSyncEmailIForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncEmailIForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxrbSyncEmailIForInspector.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncEmail_OnClick);
            // 
            // adxrbSyncEmailAttachmentsForInspector
            // 
            this.adxrbSyncEmailAttachmentsForInspector.Caption = "Sync Attachments";
            this.adxrbSyncEmailAttachmentsForInspector.Id = "adxRibbonButton_98f4bfbd757d45038fd6587e00e8b5e0";
            this.adxrbSyncEmailAttachmentsForInspector.Image = 5;
            this.adxrbSyncEmailAttachmentsForInspector.ImageList = this.imageList;
            this.adxrbSyncEmailAttachmentsForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncEmailAttachmentsForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxrbSyncEmailAttachmentsForInspector.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncEmailAttachments_OnClick);
            // 
            // adxrbEmailCreateSupportTicketForInspector
            // 
            this.adxrbEmailCreateSupportTicketForInspector.Caption = "Create Support Ticket";
            this.adxrbEmailCreateSupportTicketForInspector.Id = "adxRibbonButton_57e425bc54984c7dbc3f422a942670e1";
            this.adxrbEmailCreateSupportTicketForInspector.Image = 8;
            this.adxrbEmailCreateSupportTicketForInspector.ImageList = this.imageList;
            this.adxrbEmailCreateSupportTicketForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateSupportTicketForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxrbEmailCreateSupportTicketForInspector.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbEmailCreateSupportTicket_OnClick);
            // 
            // adxrbEmailCreateOpportunityForInspector
            // 
            this.adxrbEmailCreateOpportunityForInspector.Caption = "Create Opportunity";
            this.adxrbEmailCreateOpportunityForInspector.Id = "adxRibbonButton_d364fe93f10f44e78d7d9b183b33e201";
            this.adxrbEmailCreateOpportunityForInspector.Image = 9;
            this.adxrbEmailCreateOpportunityForInspector.ImageList = this.imageList;
            this.adxrbEmailCreateOpportunityForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateOpportunityForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxrbEmailCreateOpportunityForInspector.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbEmailCreateOpportunity_OnClick);
            // 
            // adxrbEmailCreateTaskForInspector
            // 
            this.adxrbEmailCreateTaskForInspector.Caption = "Create Task";
            this.adxrbEmailCreateTaskForInspector.Id = "adxRibbonButton_6f96a79cbe7543c2bb42669af9699936";
            this.adxrbEmailCreateTaskForInspector.Image = 22;
            this.adxrbEmailCreateTaskForInspector.ImageList = this.imageList;
            this.adxrbEmailCreateTaskForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateTaskForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxrbEmailCreateTaskForInspector.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbEmailCreateTask_OnClick);
            // 
            // adxrbShowHideSideBarForInspector
            // 
            this.adxrbShowHideSideBarForInspector.Caption = "Show/Hide Sidebar";
            this.adxrbShowHideSideBarForInspector.Id = "adxRibbonButton_3f76e386391a4f3b90b318ededff2c3e";
            this.adxrbShowHideSideBarForInspector.Image = 0;
            this.adxrbShowHideSideBarForInspector.ImageList = this.imageList;
            this.adxrbShowHideSideBarForInspector.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbShowHideSideBarForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxrbShowHideSideBarForInspector.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbShowHideSideBar_OnClick);
            // 
            // adxrbSyncEmailAttachmentsForExplorer
            // 
            this.adxrbSyncEmailAttachmentsForExplorer.Caption = "Sync Attachments";
            this.adxrbSyncEmailAttachmentsForExplorer.Id = "adxRibbonButton_98f4bfbd757d45038fd6587e00e8b5e0x";
            this.adxrbSyncEmailAttachmentsForExplorer.Image = 5;
            this.adxrbSyncEmailAttachmentsForExplorer.ImageList = this.imageList;
            this.adxrbSyncEmailAttachmentsForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncEmailAttachmentsForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbSyncEmailAttachmentsForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncEmailAttachments_OnClick);
            // 
            // adxrbEmailCreateSupportTicketForExplorer
            // 
            this.adxrbEmailCreateSupportTicketForExplorer.Caption = "Create Support Ticket";
            this.adxrbEmailCreateSupportTicketForExplorer.Id = "adxRibbonButton_57e425bc54984c7dbc3f422a942670e1x";
            this.adxrbEmailCreateSupportTicketForExplorer.Image = 8;
            this.adxrbEmailCreateSupportTicketForExplorer.ImageList = this.imageList;
            this.adxrbEmailCreateSupportTicketForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateSupportTicketForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailCreateSupportTicketForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbEmailCreateSupportTicket_OnClick);
            // 
            // adxrbEmailCreateOpportunityForExplorer
            // 
            this.adxrbEmailCreateOpportunityForExplorer.Caption = "Create Opportunity";
            this.adxrbEmailCreateOpportunityForExplorer.Id = "adxRibbonButton_d364fe93f10f44e78d7d9b183b33e201x";
            this.adxrbEmailCreateOpportunityForExplorer.Image = 9;
            this.adxrbEmailCreateOpportunityForExplorer.ImageList = this.imageList;
            this.adxrbEmailCreateOpportunityForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateOpportunityForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailCreateOpportunityForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbEmailCreateOpportunity_OnClick);
            // 
            // adxrbEmailCreateTaskForExplorer
            // 
            this.adxrbEmailCreateTaskForExplorer.Caption = "Create Task";
            this.adxrbEmailCreateTaskForExplorer.Id = "adxRibbonButton_6f96a79cbe7543c2bb42669af9699936x";
            this.adxrbEmailCreateTaskForExplorer.Image = 22;
            this.adxrbEmailCreateTaskForExplorer.ImageList = this.imageList;
            this.adxrbEmailCreateTaskForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbEmailCreateTaskForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbEmailCreateTaskForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbEmailCreateTask_OnClick);
            // 
            // adxrbShowHideSideBarForExplorer
            // 
            this.adxrbShowHideSideBarForExplorer.Caption = "Show/Hide Sidebar";
            this.adxrbShowHideSideBarForExplorer.Id = "adxRibbonButton_3f76e386391a4f3b90b318ededff2c3ex";
            this.adxrbShowHideSideBarForExplorer.Image = 0;
            this.adxrbShowHideSideBarForExplorer.ImageList = this.imageList;
            this.adxrbShowHideSideBarForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbShowHideSideBarForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbShowHideSideBarForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbShowHideSideBar_OnClick);
            // 
            // adxrbSyncEmailQuickSyncForExplorer
            // 
            this.adxrbSyncEmailQuickSyncForExplorer.Caption = "Quick Sync Emails";
            this.adxrbSyncEmailQuickSyncForExplorer.Id = "adxRibbonButton_2883850045404cecb51cc8e403e15076";
            this.adxrbSyncEmailQuickSyncForExplorer.Image = 17;
            this.adxrbSyncEmailQuickSyncForExplorer.ImageList = this.imageList;
            this.adxrbSyncEmailQuickSyncForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncEmailQuickSyncForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbSyncEmailQuickSyncForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncEmailQuickSync_OnClick);
            // 
            // adxrbSyncEmailForExplorer
            // 
            this.adxrbSyncEmailForExplorer.Caption = "Sync Email";
            this.adxrbSyncEmailForExplorer.Id = "adxRibbonButton_d5931c6dcf5846109a99ccfdc5b4cac1";
            this.adxrbSyncEmailForExplorer.Image = 6;
            this.adxrbSyncEmailForExplorer.ImageList = this.imageList;
            this.adxrbSyncEmailForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncEmailForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbSyncEmailForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncEmail_OnClick);
            // 
            // adxrbSyncContactsAndCalendarForExplorerCalendar
            // 
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.Caption = "Sync Contacts/Calendar";
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.Id = "adxRibbonButton_X2e2fa775398048399b57ac68a5a9dd12";
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.Image = 18;
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.ImageList = this.imageList;
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbSyncContactsAndCalendarForExplorerCalendar.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncContactsAndCalendar_OnClick);
            // 
            // adxOutlookEvents
            // 
            this.adxOutlookEvents.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.adxOutlookEvents_ItemSend);
            this.adxOutlookEvents.Startup += new System.EventHandler(this.adxOutlookEvents_Startup);
            this.adxOutlookEvents.Quit += new System.EventHandler(this.adxOutlookEvents_Quit);
            this.adxOutlookEvents.NewInspector += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_NewInspector);
            this.adxOutlookEvents.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorActivate);
            this.adxOutlookEvents.InspectorDeactivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorDeactivate);
            this.adxOutlookEvents.InspectorClose += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorClose);
            this.adxOutlookEvents.NewExplorer += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_NewExplorer);
            this.adxOutlookEvents.ExplorerActivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerActivate);
            this.adxOutlookEvents.ExplorerClose += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerClose);
            this.adxOutlookEvents.ExplorerDeactivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerDeactivate);
            this.adxOutlookEvents.ExplorerSelectionChange += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerSelectionChange);
            this.adxOutlookEvents.NewMailEx += new AddinExpress.MSO.ADXOlNewMailEx_EventHandler(this.adxOutlookEvents_NewMailEx);
            this.adxOutlookEvents.ExplorerInlineResponseEx += new AddinExpress.MSO.ADXOlExplorerInlineResponseEx_EventHandler(this.adxOutlookEvents_ExplorerInlineResponseEx);
            this.adxOutlookEvents.ExplorerInlineResponseCloseEx += new AddinExpress.MSO.ADXOlExplorerInlineResponseCloseEx_EventHandler(this.adxOutlookEvents_ExplorerInlineResponseCloseEx);
            // 
            // adxAddinRibbonPopup
            // 
            this.adxAddinRibbonPopup.ContextMenuNames.AddRange(new string[] {
            "Outlook.Explorer.ContextMenuCalendarItem",
            "Outlook.Explorer.ContextMenuMailItem",
            "Outlook.Explorer.ContextMenuMultipleItems",
            "Outlook.Explorer.ContextMenuContactItem"});
            this.adxAddinRibbonPopup.Controls.Add(this.adxRibbonMenuSeparator1);
            this.adxAddinRibbonPopup.Controls.Add(this.adxSyncQuickSycnEmailRibbonPopupButton);
            this.adxAddinRibbonPopup.Controls.Add(this.adxSyncEmailRibbonPopupButton);
            this.adxAddinRibbonPopup.Controls.Add(this.adxSyncToTECRMRibbonPopupButton);
            this.adxAddinRibbonPopup.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonMenuSeparator1
            // 
            this.adxRibbonMenuSeparator1.Id = "adxRibbonMenuSeparator_22a0bb75d9c44f0ca627f67db6326ab4";
            this.adxRibbonMenuSeparator1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxSyncQuickSycnEmailRibbonPopupButton
            // 
            this.adxSyncQuickSycnEmailRibbonPopupButton.Caption = "Quick Sync";
            this.adxSyncQuickSycnEmailRibbonPopupButton.Id = "adxRibbonButton_2ebd813011ae449da8b1dfa7e27a0d93";
            this.adxSyncQuickSycnEmailRibbonPopupButton.Image = 17;
            this.adxSyncQuickSycnEmailRibbonPopupButton.ImageList = this.imageList;
            this.adxSyncQuickSycnEmailRibbonPopupButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxSyncQuickSycnEmailRibbonPopupButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxSyncQuickSycnEmailRibbonPopupButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxSyncQuickSycnEmailRibbonPopupButton_OnClick);
            // 
            // adxSyncEmailRibbonPopupButton
            // 
            this.adxSyncEmailRibbonPopupButton.Caption = "Sync Email";
            this.adxSyncEmailRibbonPopupButton.Id = "adxRibbonButton_9dce44b464cc4f77a97e554cc4e9ac33";
            this.adxSyncEmailRibbonPopupButton.Image = 21;
            this.adxSyncEmailRibbonPopupButton.ImageList = this.imageList;
            this.adxSyncEmailRibbonPopupButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxSyncEmailRibbonPopupButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxSyncEmailRibbonPopupButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxSyncRibbonPopupButton_OnClick);
            // 
            // adxSyncToTECRMRibbonPopupButton
            // 
            this.adxSyncToTECRMRibbonPopupButton.Caption = "Sync to TECRM";
            this.adxSyncToTECRMRibbonPopupButton.Id = "adxRibbonButton_c93fb2c453d14fe7a8de1a2856634802";
            this.adxSyncToTECRMRibbonPopupButton.Image = 21;
            this.adxSyncToTECRMRibbonPopupButton.ImageList = this.imageList;
            this.adxSyncToTECRMRibbonPopupButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxSyncToTECRMRibbonPopupButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxSyncToTECRMRibbonPopupButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxSyncRibbonPopupButton_OnClick);
            // 
            // mainThreadSetTimer
            // 
            this.mainThreadSetTimer.Interval = 1000;
            this.mainThreadSetTimer.Tick += new System.EventHandler(this.mainThreadSetTimer_Tick);
            // 
            // showFirstRunViewTimer
            // 
            this.showFirstRunViewTimer.Interval = 5000;
            this.showFirstRunViewTimer.Tick += new System.EventHandler(this.showFirstRunViewTimer_Tick);
            // 
            // adxExplorerCommandBarPellaRel
            // 
            ((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).CommandBarName = "adxexPellaRel";
            ((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).CommandBarTag = "f947ef35-0bae-4ac2-a3b4-3398086d033f";
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbShowHideSideBar);
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbSyncEmailQuickSync);
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbSyncEmailExplorer);
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbSyncContactsAndCalendar);
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbCreateSupportTicket);
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbCreateOpportunity);
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Controls)).Add(this.adxcbCreateTask);
            ((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Description = "PellaRel";
            this.adxExplorerCommandBarPellaRel.ItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxExplorerCommandBarPellaRel)).UpdateCounter = 16;
            // 
            // adxcbShowHideSideBar
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbShowHideSideBar)).Caption = "Show/Hide Sidebar";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbShowHideSideBar)).ControlTag = "ebec863b-66b1-4384-bb6e-2484ae6e6ed9";
            this.adxcbShowHideSideBar.Image = 0;
            this.adxcbShowHideSideBar.ImageList = this.imageList;
            this.adxcbShowHideSideBar.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbShowHideSideBar)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbShowHideSideBar)).OlInspectorItemTypes = 0;
            this.adxcbShowHideSideBar.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbShowHideSideBar)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbShowHideSideBar)).UpdateCounter = 16;
            this.adxcbShowHideSideBar.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbShowHideSideBar_Click);
            // 
            // adxcbSyncEmailQuickSync
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailQuickSync)).Caption = "Quick Sync Emails";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailQuickSync)).ControlTag = "b5e4dc8c-5bc8-46c6-93a6-b95c60e1252b";
            this.adxcbSyncEmailQuickSync.Image = 17;
            this.adxcbSyncEmailQuickSync.ImageList = this.imageList;
            this.adxcbSyncEmailQuickSync.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailQuickSync)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailQuickSync)).OlInspectorItemTypes = 0;
            this.adxcbSyncEmailQuickSync.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailQuickSync)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailQuickSync)).UpdateCounter = 10;
            this.adxcbSyncEmailQuickSync.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbSyncEmailQuickSync_Click);
            // 
            // adxcbSyncEmailExplorer
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailExplorer)).Caption = "Sync Emails";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailExplorer)).ControlTag = "89bf8e09-baba-4eca-9641-ded36feb06aa";
            this.adxcbSyncEmailExplorer.Image = 6;
            this.adxcbSyncEmailExplorer.ImageList = this.imageList;
            this.adxcbSyncEmailExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailExplorer)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailExplorer)).OlInspectorItemTypes = 0;
            this.adxcbSyncEmailExplorer.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailExplorer)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncEmailExplorer)).UpdateCounter = 10;
            this.adxcbSyncEmailExplorer.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbSyncEmailExplorer_Click);
            // 
            // adxcbSyncContactsAndCalendar
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncContactsAndCalendar)).Caption = "Sync Contacts/Calendar";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncContactsAndCalendar)).ControlTag = "f6809fd7-e83a-414a-80d3-9adacfe462b7";
            this.adxcbSyncContactsAndCalendar.Image = 18;
            this.adxcbSyncContactsAndCalendar.ImageList = this.imageList;
            this.adxcbSyncContactsAndCalendar.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncContactsAndCalendar)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncContactsAndCalendar)).OlInspectorItemTypes = 0;
            this.adxcbSyncContactsAndCalendar.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncContactsAndCalendar)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbSyncContactsAndCalendar)).UpdateCounter = 10;
            this.adxcbSyncContactsAndCalendar.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbSyncContactsAndCalendar_Click);
            // 
            // adxcbCreateSupportTicket
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateSupportTicket)).Caption = "Create Support Ticket";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateSupportTicket)).ControlTag = "7944e872-c38b-48ef-976e-35167471b9f3";
            this.adxcbCreateSupportTicket.Image = 8;
            this.adxcbCreateSupportTicket.ImageList = this.imageList;
            this.adxcbCreateSupportTicket.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxcbCreateSupportTicket.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateSupportTicket)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateSupportTicket)).UpdateCounter = 7;
            this.adxcbCreateSupportTicket.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbSupportTicket_Click);
            // 
            // adxcbCreateOpportunity
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateOpportunity)).Caption = "Create Opportunity";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateOpportunity)).ControlTag = "6560976f-d157-446a-aea4-3bad4dc8a974";
            this.adxcbCreateOpportunity.Image = 9;
            this.adxcbCreateOpportunity.ImageList = this.imageList;
            this.adxcbCreateOpportunity.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxcbCreateOpportunity.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateOpportunity)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateOpportunity)).UpdateCounter = 7;
            this.adxcbCreateOpportunity.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbCreateOpportunity_Click);
            // 
            // adxcbCreateTask
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateTask)).Caption = "Create Task";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateTask)).ControlTag = "08ee7c04-a2e2-4787-8c89-188bad44a86b";
            this.adxcbCreateTask.Image = 22;
            this.adxcbCreateTask.ImageList = this.imageList;
            this.adxcbCreateTask.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxcbCreateTask.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateTask)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbCreateTask)).UpdateCounter = 7;
            this.adxcbCreateTask.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbCreateTask_Click);
            // 
            // adxemmPellaRel
            // 
            ((AddinExpress.MSO.ADXCommandBar)(this.adxemmPellaRel)).CommandBarName = "Menu Bar";
            ((AddinExpress.MSO.ADXCommandBar)(this.adxemmPellaRel)).CommandBarTag = "2011b048-ea8c-4904-8e9a-5c5514e5495c";
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxemmPellaRel)).Controls)).Add(this.adxCommandBarPopup1);
            ((AddinExpress.MSO.ADXCommandBar)(this.adxemmPellaRel)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxemmPellaRel)).UpdateCounter = 9;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxemmPellaRel)).UseForRibbon = true;
            // 
            // adxCommandBarPopup1
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxCommandBarPopup1)).Caption = "Inbox Insights";
            ((AddinExpress.MSO.ADXBaseControlCollection)(this.adxCommandBarPopup1.Controls)).Add(this.adxcbOptions);
            ((AddinExpress.MSO.ADXBaseControlCollection)(this.adxCommandBarPopup1.Controls)).Add(this.adxcbAbout);
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxCommandBarPopup1)).ControlTag = "b304d8b2-16ad-4e4d-b948-a417e9465a5e";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxCommandBarPopup1)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxCommandBarPopup1)).UpdateCounter = 2;
            // 
            // adxcbOptions
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbOptions)).Caption = "Options";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbOptions)).ControlTag = "a1310933-8343-49a6-a4c1-61510092e866";
            this.adxcbOptions.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbOptions)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbOptions)).OlInspectorItemTypes = 0;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbOptions)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbOptions)).UpdateCounter = 8;
            this.adxcbOptions.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbOptions_Click);
            // 
            // adxcbAbout
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbAbout)).Caption = "About";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbAbout)).ControlTag = "1ebaa74f-609f-43eb-a505-48bfe6634756";
            this.adxcbAbout.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbAbout)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbAbout)).OlInspectorItemTypes = 0;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbAbout)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxcbAbout)).UpdateCounter = 7;
            this.adxcbAbout.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxcbAbout_Click);
            // 
            // adxrtPellaRelForExplorer
            // 
            this.adxrtPellaRelForExplorer.Caption = "PellaRel";
            this.adxrtPellaRelForExplorer.Controls.Add(this.adxrgSyncEmailForExplorer);
            this.adxrtPellaRelForExplorer.Id = "adxRibbonTab_fc1ce5d0f35f4c4cb7f00279f7c78b0e";
            this.adxrtPellaRelForExplorer.IdMso = "TabMail";
            this.adxrtPellaRelForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrgSyncEmailForExplorer
            // 
            this.adxrgSyncEmailForExplorer.Caption = "PellaRel CRM";
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbSyncEmailQuickSyncForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbSyncEmailForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbSyncEmailAttachmentsForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbEmailCreateSupportTicketForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbEmailCreateOpportunityForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbEmailCreateTaskForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbSyncContactsAndCalendarForExplorer);
            this.adxrgSyncEmailForExplorer.Controls.Add(this.adxrbShowHideSideBarForExplorer);
            this.adxrgSyncEmailForExplorer.Id = "adxRibbonGroup_9132fe8dda2e49938f07de7808a297c6";
            this.adxrgSyncEmailForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgSyncEmailForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrbSyncContactsAndCalendarForExplorer
            // 
            this.adxrbSyncContactsAndCalendarForExplorer.Caption = "Sync Contacts/Calendar";
            this.adxrbSyncContactsAndCalendarForExplorer.Id = "adxRibbonButton_f383061c22c0435e89909f70fe5412a4";
            this.adxrbSyncContactsAndCalendarForExplorer.Image = 18;
            this.adxrbSyncContactsAndCalendarForExplorer.ImageList = this.imageList;
            this.adxrbSyncContactsAndCalendarForExplorer.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrbSyncContactsAndCalendarForExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxrbSyncContactsAndCalendarForExplorer.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxrbSyncContactsAndCalendar_OnClick);
            // 
            // adxrtPellaRelForInspector
            // 
            this.adxrtPellaRelForInspector.Caption = "PellaRel";
            this.adxrtPellaRelForInspector.Controls.Add(this.adxrgSyncEmailForInspector);
            this.adxrtPellaRelForInspector.Id = "adxRibbonTab_8d9e32c78e2048bfb98ee075efcf5fbe";
            this.adxrtPellaRelForInspector.IdMso = "TabReadMessage";
            this.adxrtPellaRelForInspector.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            // 
            // adxrtPellaRelForExplorerCalendar
            // 
            this.adxrtPellaRelForExplorerCalendar.Caption = "PellaRel";
            this.adxrtPellaRelForExplorerCalendar.Controls.Add(this.adxrgSyncEmailForExplorerCalendar);
            this.adxrtPellaRelForExplorerCalendar.Id = "adxRibbonTab_34b86d64204d4f41a49375222b817a0e";
            this.adxrtPellaRelForExplorerCalendar.IdMso = "TabCalendar";
            this.adxrtPellaRelForExplorerCalendar.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxrgSyncEmailForExplorerCalendar
            // 
            this.adxrgSyncEmailForExplorerCalendar.Caption = "PellaRel CRM";
            this.adxrgSyncEmailForExplorerCalendar.Controls.Add(this.adxrbSyncContactsAndCalendarForExplorerCalendar);
            this.adxrgSyncEmailForExplorerCalendar.Id = "adxRibbonGroup_c9d76600d1604c45a3973984789e191d";
            this.adxrgSyncEmailForExplorerCalendar.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxrgSyncEmailForExplorerCalendar.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxAddinContextMenu
            // 
            ((AddinExpress.MSO.ADXCommandBar)(this.adxAddinContextMenu)).CommandBarName = "Context Menu";
            ((AddinExpress.MSO.ADXCommandBar)(this.adxAddinContextMenu)).CommandBarTag = "78be61e3-ead6-4914-a6ce-8a85e38b4ffd";
            ((AddinExpress.MSO.ADXBaseControlCollection)(((AddinExpress.MSO.ADXCommandBar)(this.adxAddinContextMenu)).Controls)).Add(this.adxSyncCommandBarButton);
            this.adxAddinContextMenu.SupportedApp = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxAddinContextMenu)).SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxAddinContextMenu)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxAddinContextMenu)).UpdateCounter = 11;
            // 
            // adxSyncCommandBarButton
            // 
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).BeginGroup = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).Caption = "Sync to TECRM";
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).ControlTag = "18dc649b-4352-407e-b02f-d1f8c1861eba";
            this.adxSyncCommandBarButton.Image = 21;
            this.adxSyncCommandBarButton.ImageList = this.imageList;
            this.adxSyncCommandBarButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemMail | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemAppointment | AddinExpress.MSO.ADXOlExplorerItemTypes.olExplorerItemContact;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).OlInspectorItemTypes = AddinExpress.MSO.ADXOlInspectorItemTypes.olInspectorItemContact | AddinExpress.MSO.ADXOlInspectorItemTypes.olInspectorItemMail | AddinExpress.MSO.ADXOlInspectorItemTypes.olInspectorItemMailInlineResponse;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBarControl)(this.adxSyncCommandBarButton)).UpdateCounter = 12;
            this.adxSyncCommandBarButton.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.adxSyncCommandBarButton_Click);
            // 
            // AddinModule
            // 
            this.AddinName = "PellaRel Inbox Insights Outlook Plugin";
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
            this.OnRibbonBeforeLoad += new AddinExpress.MSO.ADXRibbonBeforeLoad_EventHandler(this.AddinModule_OnRibbonBeforeLoad);

        }

        public override System.ComponentModel.IContainer GetContainer()
        {
            // Creates the container on first request if InitializeComponent has not already done
            // so, so callers never get null.
            if (components == null)
            {
                components = new System.ComponentModel.Container();
            }
            return components;
        }


        // This is called when the COM add-in is registered
        // using RegAsm with the /codebase option.
        // The argument contains the type of this add-in.
        [ComRegisterFunction]
        public static void AddinRegister(Type t)
        {
            AddinLog.LogToEventLog("AddinRegistering...");

            // Performs the Add-in Express COM registration for the given type, with event-log
            // entries before and after.
            ADXAddinModule.ADXRegister(t);

            AddinLog.LogToEventLog("AddinRegistered.");
        }

        // This is called when the COM add-in's registration is removed
        // using RegAsm with the /u option.
        // The argument contains the type of this add-in.
        [ComUnregisterFunction]
        public static void AddinUnregister(Type t)
        {
            AddinLog.LogToEventLog("AddinUnregistering...");

            ADXAddinModule.ADXUnregister(t);

            AddinLog.LogToEventLog("AddinUnregistered.");
        }

        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        private void Controller_SettingsChanged()
        {
            // Keeps the calendar-tab button and the explorer command bar button in step with the
            // calendar sync setting; with calendar sync off, both read only "Sync Contacts". The
            // command bar caption is copied from the ribbon caption, so the two always match.
            if (Controller.IsCalendarSyncEnabled)
            {
                adxrbSyncContactsAndCalendarForExplorerCalendar.Caption = "Sync Contacts/Calendar";
                adxcbSyncContactsAndCalendar.Caption = adxrbSyncContactsAndCalendarForExplorerCalendar.Caption;
            }
            else
            {
                adxrbSyncContactsAndCalendarForExplorerCalendar.Caption = "Sync Contacts";
                adxcbSyncContactsAndCalendar.Caption = adxrbSyncContactsAndCalendarForExplorerCalendar.Caption;
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // When ExceptionObject is not an Exception, the "as" cast passes null to the logger.
            AddinLog.Fatal("Unhandled exception", e.ExceptionObject as Exception);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            AddinLog.Fatal("Unobserved Task Exception", e.Exception);
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AddinLog.Fatal("Unhandled WPF exception", e.Exception);
        }

        private void adxOutlookEvents_Startup(object sender, EventArgs e)
        {
            AddinLog.LogToEventLog("Starting...");

            try
            {
                // This must run on Outlook's UI thread; Init checks the scheduler captured here,
                // and if it is missing, Init starts mainThreadSetTimer to retry.
                AddinContext.MainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }

            try
            {
                Init();
                AddinLog.LogToEventLog("Started.");
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_ItemSend(object sender, AddinExpress.MSO.ADXOlItemSendEventArgs e)
        {
            try
            {
                // The sync-before-send flag is stored on the item first so that it exists when the
                // controller syncs. A non-mail item becomes null and is skipped by the helper, but
                // it is still passed to the controller.
                AttachSyncBeforeSendToEmail(e.Item as Outlook.MailItem);
                Controller.SyncBeforeSend(e.Item);
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_Quit(object sender, EventArgs e)
        {
            try
            {
                Controller.Dispose();
                // Nulled so that ExplorerActivate, which can still fire, skips the controller.
                Controller = null;

                AddinContext.Unregistry();
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }

            AddinLog.LogToEventLog("Quit.");
            AddinLog.Info("Quit.");
        }

        private void AddinModule_OnRibbonBeforeLoad(object sender, ADXRibbonBeforeLoadEventArgs e)
        {
            try
            {
                // Rewrites the ribbon XML before Outlook loads it, so the read-message tab gets a
                // fixed visible="true" attribute instead of the getVisible callback. Any failure
                // leaves e.Xml unchanged, because the empty catch swallows it.
                e.Xml = ReplaceGetVisibleWithVisible(e.Xml, adxrtPellaRelForInspector, true);
            }
            catch { }
        }

        private void adxOutlookEvents_NewMailEx(object sender, string entryIDCollection)
        {
            try
            {
                // Outlook passes the new items' entry IDs as one comma-separated string; for
                // example, "A1, B2" becomes ["A1", "B2"] after splitting and trimming.
                Controller.SyncIncomingEmails(entryIDCollection.Split(',').Select(it => it.Trim()).ToArray());
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            // In hosts at major version 14 or later, the three command bars are not used for the
            // ribbon, so only the ribbon controls appear there.
            if (HostType == ADXOfficeHostApp.ohaOutlook && HostMajorVersion >= 14)
            {
                adxExplorerCommandBarPellaRel.UseForRibbon = false;
                adxemmPellaRel.UseForRibbon = false;
                adxAddinContextMenu.UseForRibbon = false;
            }
        }

        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            try
            {
                // An Application object is created only if none exists. With explicit shutdown,
                // closing the last WPF window does not end it.
                if (System.Windows.Application.Current == null)
                {
                    new System.Windows.Application() { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                }
                if (System.Windows.Application.Current != null)
                {
                    // From here on, WPF dispatcher exceptions are logged like the other unhandled
                    // exceptions.
                    System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribes folder events at shutdown; ExplorerClose does the same when the
                // last explorer closes.
                AddinContext.UnsubscriberFolders();
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_NewExplorer(object sender, object explorer)
        {
            try
            {
                // Each new explorer re-subscribes folder events with the current settings and a
                // fresh folder-events factory.
                AddinContext.SubscribeFolders(Controller.SettingsProvider.GetSettings(), () => CreateFolderEvents());
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_ExplorerActivate(object sender, object explorer)
        {
            try
            {
                // ThrowExceptionIfFatalError is checked until it throws once; the flag then stops
                // further checks, and the rethrow leaves this handler without refreshing the
                // ribbon.
                if (!fatalErrorWasShown)
                {
                    AddinContext.ThrowExceptionIfFatalError();
                }
            }
            catch
            {
                fatalErrorWasShown = true;
                throw;
            }

            // The ribbon refresh runs before the null check, so the ribbon is still updated after
            // Quit has nulled the controller.
            RefreshExplorerRibbon(explorer as Outlook.Explorer);

            if (Controller == null)
            {
                return;
            }

            Controller.OnExplorerSelectionChange();
        }

        private void adxOutlookEvents_ExplorerDeactivate(object sender, object explorer)
        {
        }

        void adxOutlookEvents_ExplorerInlineResponseEx(object sender, object itemObject, object sourceObject)
        {
            try
            {
                // Inline responses need the composer region to accept mail items; the type is
                // assigned only when it differs.
                if (emailComposerRegion.ExplorerItemTypes != AddinExpress.OL.ADXOlExplorerItemTypes.olExplorerItemMail)
                {
                    emailComposerRegion.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.olExplorerItemMail;
                }
                // GetForm finds the region instance for the explorer that raised the event; if it
                // returns null, nothing is shown.
                ADXOlForm currForm = emailComposerRegion.GetForm(sourceObject);
                if (currForm != null)
                {
                    currForm.Show();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        void adxOutlookEvents_ExplorerInlineResponseCloseEx(object sender, object sourceObject)
        {
            try
            {
                // Setting the types to None here is what ExplorerSelectionChange checks before
                // closing a leftover composer form.
                emailComposerRegion.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.None;
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_ExplorerClose(object sender, object explorer)
        {
            try
            {
                // The closing explorer is still counted while its Close event runs.
                Outlook.Explorers explorers = AddinContext.App.Explorers;
                int explorerCount;
                try
                {
                    explorerCount = explorers.Count;
                }
                finally
                {
                    // Released in a finally block, so the collection is freed even if reading
                    // Count throws.
                    Marshalling.ReleaseOutlookObject(explorers, false);
                }
                // So a count of 1 means the last explorer is closing and folder events are
                // unsubscribed; with two explorers open, closing one keeps the subscriptions.
                if (explorerCount <= 1)
                {
                    AddinContext.UnsubscriberFolders();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_ExplorerSelectionChange(object sender, object explorer)
        {
            try
            {
                // Once the composer region has been switched off, any composer form still shown is
                // closed. GetCurrentForm is called twice, once to test and once to close.
                if (emailComposerRegion.ExplorerItemTypes != AddinExpress.OL.ADXOlExplorerItemTypes.olExplorerItemMail)
                {
                    if (emailComposerRegion.FormInstanceCount > 0 && emailComposerRegion.GetCurrentForm() != null)
                    {
                        emailComposerRegion.GetCurrentForm().Close();
                    }
                }

                // Stop followed by Start restarts the 500 ms interval, so a burst of changes
                // produces one tick.
                explorerSelectionChangeTimer.Stop();
                explorerSelectionChangeTimer.Start();
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void explorerSelectionChangeTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first, so each burst of changes is handled once.
                explorerSelectionChangeTimer.Stop();
                Outlook.Explorer activeExplorer = AddinContext.App.ActiveExplorer();
                try
                {
                    try
                    {
                        // Ribbon errors are logged here, so the controller is still told about the
                        // selection change.
                        RefreshExplorerRibbon(activeExplorer);
                    }
                    catch (Exception ex)
                    {
                        AddinLog.Error(ex);
                    }
                }
                finally
                {
                    // The active explorer is released before the controller call.
                    Marshalling.ReleaseOutlookObject(activeExplorer, false);
                }
                Controller.OnExplorerSelectionChange();
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private void adxOutlookEvents_NewInspector(object sender, object inspector, string folderName)
        {
            // Sidebar forms are tried with the active form first; the loop stops at the first form
            // that reports it loaded data for this inspector.
            foreach (SidebarForm form in GetSideBarForms())
            {
                if (form.RefreshLoadDataInViewModelForInspector(inspector as Outlook.Inspector))
                {
                    break;
                }
            }
        }

        private void adxOutlookEvents_InspectorActivate(object sender, object inspector, string folderName)
        {
            try
            {
                Outlook.Inspector insp = inspector as Outlook.Inspector;
                // The sidebar toggle is disabled for inspectors that the controller reports as
                // read-only, and also whenever that check throws.
                adxrbShowHideSideBarForInspector.Enabled = !Controller.IsReadOnlyInspector(insp);
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
                try
                {
                    adxrbShowHideSideBarForInspector.Enabled = false;
                }
                catch (Exception ex2)
                {
                    AddinLog.Error(ex2);
                }
            }
        }

        private void adxOutlookEvents_InspectorDeactivate(object sender, object inspector, string folderName)
        {
        }

        private void adxOutlookEvents_InspectorClose(object sender, object inspector, string folderName)
        {
        }

        #region CommandBarButtons and Ribbon

        private void adxrbShowHideSideBar_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Ribbon sidebar buttons share the command bar logic; the sender argument is not used
            // there.
            adxcbShowHideSideBar_Click(null);
        }

        private void adxcbShowHideSideBar_Click(object sender)
        {
            SidebarForm[] forms = GetSideBarForms();

            if (forms.Length == 0)
            {
                return;
            }

            // The active form, which GetSideBarForms places first, decides the new state: it is
            // toggled, and every other instance is set to match it. Example: active form visible
            // and another form hidden leaves both hidden.
            SidebarForm selectedForm = forms[0];
            SetFormInstanceVisible(!selectedForm.IsVisible, selectedForm);

            for (int i = 1; i < forms.Length; i++)
            {
                SidebarForm form = forms[i];
                SetFormInstanceVisible(selectedForm.IsVisible, form);
            }
            // Remembered as the default visibility that Init applies to sidebar forms.
            AddinForm.DefaultIsVisible = selectedForm.IsVisible;

            // The controller is asked to reload for the current selection only when the sidebar is
            // being shown.
            if (AddinForm.DefaultIsVisible)
            {
                Controller.OnExplorerSelectionChange();
            }
        }

        private void adxrbShowHideContactList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Switches focus: if the grid form is active, the standard Outlook pane is activated;
            // otherwise the grid is. With no form instance, nothing happens.
            ADXOlForm form = contactGrid.GetCurrentForm();

            if (form != null)
            {
                if (form.Active)
                {
                    form.ActivateStandardPane();
                }
                else
                {
                    form.Activate();
                }
            }
        }

        private void adxrbScanMailbox_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Controller.Scan();
        }

        private void adxrbScanMailboxFullScan_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // The scan always counts the whole mailbox from zero, so it is also the full scan.
            Controller.Scan();
        }

        private void adxrbOptions_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            adxcbOptions_Click(null);
        }

        private void adxcbOptions_Click(object sender)
        {
            // Passes null as the command parameter.
            Controller.ShowOptionsCommand.Execute(null);
        }

        private void adxrbAbout_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            adxcbAbout_Click(null);
        }

        private void adxcbAbout_Click(object sender)
        {
            Controller.ShowAbout();
        }

        private void adxrbMarkAs_OnClick(object sender, IRibbonControl control, bool pressed)
        {
        }

        private void adxrbMergeMergeContacts_OnClick(object sender, IRibbonControl control, bool pressed)
        {
        }

        private void adxrbSyncEmailQuickSync_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Ribbon handlers forward the clicked control so SyncSelectedItems can use its
            // Context. From a command bar, the sender is the button itself, and unless it is an
            // IRibbonControl, the cast gives null and the active explorer is used.
            adxcbSyncEmailQuickSync_Click(control);
        }

        private void adxcbSyncEmailQuickSync_Click(object sender)
        {
            SyncSelectedItems(sender as IRibbonControl, true);
        }

        private void adxrbSyncEmail_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            adxcbSyncEmailExplorer_Click(control);
        }

        private void adxcbSyncEmailExplorer_Click(object sender)
        {
            SyncSelectedItems(sender as IRibbonControl);
        }

        private void adxrbSyncContactsAndCalendar_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Passes sender rather than control; the command bar handler ignores its argument.
            adxcbSyncContactsAndCalendar_Click(sender);
        }

        private void adxcbSyncContactsAndCalendar_Click(object sender)
        {
            // Contacts are synced before the calendar, and both commands run whatever caption
            // Controller_SettingsChanged has set.
            Controller.SyncContactsCommand.Execute();
            Controller.SyncCalendarCommand.Execute();
        }

        private void adxrbSyncEmailAttachments_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Attachment sync is a quick sync with the ReplaceEmailBody saving option.
            SyncSelectedItems(control, true, SavingOption.ReplaceEmailBody);
        }

        private void adxrbEmailCreateOpportunity_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Among the create actions, only opportunity creation runs a full rather than a quick
            // sync.
            SyncSelectedItems(control, false, SavingOption.MarkOpportunityToUpdate);
        }

        private void adxcbCreateOpportunity_Click(object sender)
        {
            // Command bar variants pass null, so the selection of the active explorer is used.
            SyncSelectedItems(null, false, SavingOption.MarkOpportunityToUpdate);
        }

        private void adxrbEmailCreateSupportTicket_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            SyncSelectedItems(control, true, SavingOption.MarkSupportTicketToUpdate);
        }

        private void adxcbSupportTicket_Click(object sender)
        {
            SyncSelectedItems(null, true, SavingOption.MarkSupportTicketToUpdate);
        }

        private void adxrbEmailCreateTask_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            SyncSelectedItems(control, true, SavingOption.MarkTaskToCreate);
        }

        private void adxcbCreateTask_Click(object sender)
        {
            SyncSelectedItems(null, true, SavingOption.MarkTaskToCreate);
        }

        private void adxSyncRibbonPopupButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Both the Sync Email popup button and the other sync popup button use this handler: a
            // full sync with the default Contact saving option.
            SyncSelectedItems(control);
        }

        private void adxSyncQuickSycnEmailRibbonPopupButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            SyncSelectedItems(control, true);
        }

        private void adxSyncCommandBarButton_Click(object sender)
        {
            SyncSelectedItems(null);
        }

        #endregion

        private void mainThreadSetTimer_Tick(object sender, EventArgs e)
        {
            // Stopped at once and restarted below only if the scheduler is still missing, so it
            // polls once per second until capture succeeds.
            mainThreadSetTimer.Stop();
            if (AddinContext.MainThreadScheduler == null)
            {
                AddinContext.MainThreadScheduler = null;
                try { AddinContext.MainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext(); }
                catch { }
                if (AddinContext.MainThreadScheduler != null)
                {
                    // Init runs again now that its precondition holds.
                    Init();
                }
                else
                {
                    mainThreadSetTimer.Start();
                }
            }
        }

        public static T GetInstance<T>()
        {
            // Resolves from the shared kernel built in the static constructor.
            return kernel.Get<T>();
        }

        public static T GetViewModel<T>()
            where T : BaseViewModel
        {
            // Same lookup as GetInstance, limited by the constraint to BaseViewModel types.
            return kernel.Get<T>();
        }

        void Init()
        {
            // Precondition: the UI-thread scheduler must have been captured; otherwise Init hands
            // itself to mainThreadSetTimer and returns.
            if (AddinContext.MainThreadScheduler == null)
            {
                mainThreadSetTimer.Start();
                return;
            }

            Outlook.Application app = HostApplication as Outlook.Application;
            // Registered first, because InitAllMAPIFolders reads the application through
            // AddinContext.App.
            AddinContext.Register(app);

            InitAllMAPIFolders();
            Controller.StartupInit(app);
            // Applies the remembered default visibility to every existing sidebar form.
            foreach (SidebarForm form in GetSideBarForms())
            {
                SetFormInstanceVisible(AddinForm.DefaultIsVisible, form);
            }

            // The first-run view appears once, 5000 ms later.
            showFirstRunViewTimer.Start();
        }

        void InitAllMAPIFolders()
        {
            try
            {
                Outlook.NameSpace ns = AddinContext.App.GetNamespace("MAPI");
                // An early return here or below still releases ns through the outer finally.
                if (ns == null)
                {
                    return;
                }
                try
                {
                    Outlook.Folders fols = ns.Folders;
                    if (fols == null)
                    {
                        return;
                    }
                    try
                    {
                        // Outlook collections are 1-based, so i runs from 1 to Count; each
                        // top-level folder is fetched and released at once, and nothing is kept.
                        for (int i = 1; i <= fols.Count; i++)
                        {
                            Outlook.MAPIFolder f = fols[i];
                            Marshalling.ReleaseOutlookObject(f, false);
                        }
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(fols, false);
                    }
                }
                finally
                {
                    Marshalling.ReleaseOutlookObject(ns, false);
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private string ReplaceGetVisibleWithVisible(string ribbonXML, ADXRibbonTab aBuiltinRibbonTab, bool visible)
        {
            // Works line by line: the XML is split on Environment.NewLine, and only the first line
            // containing the tab's IdMso is rewritten.
            string[] values = ribbonXML.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            for (int i = 0; i < values.Length; i++)
            {
                if (values[i].Contains(aBuiltinRibbonTab.IdMso))
                {
                    // bool.ToString gives "True" or "False", which is lowered to the XML form
                    // "true" or "false".
                    values[i] = values[i].Replace("getVisible=\"getVisible_Callback\"", "visible=\"" + visible.ToString().ToLower() + "\"");
                    break;
                }
            }

            // Rebuilt with AppendLine, so the result ends with a newline even when the input did
            // not.
            StringBuilder ribbonXMLsb = new StringBuilder();

            for (int i = 0; i < values.Length; i++)
            {
                ribbonXMLsb.AppendLine(values[i]);
            }

            return ribbonXMLsb.ToString();
        }

        void AttachSyncBeforeSendToEmail(Outlook.MailItem mailItem)
        {
            if (mailItem == null)
            {
                return;
            }
            // The flag comes from the current composer region form; when there is none, nothing is
            // stored.
            EmailComposerRegionForm form = emailComposerRegion.GetCurrentForm() as EmailComposerRegionForm;
            if (form != null)
            {
                // A message that has never been saved has no EntryID, and the property store is
                // keyed by it, so the item is saved first.
                if (String.IsNullOrEmpty(mailItem.EntryID))
                {
                    mailItem.Save();
                }
                PellaRel.Addin.Outlook.Storage.Outlook.ExtendedOutlookItemProperties.Properties.AddOrUpdate(mailItem.EntryID, "CRMSynchBeforeSend", form.DataContext.ShouldSyncBeforeSend);
            }
        }

        /// <summary>
        /// Each call builds a new events object bound to this module; both the controller's factory
        /// and NewExplorer use it.
        /// </summary>
        private IFolderEvents CreateFolderEvents() => new AddinAutoSyncFoldersEvents(this);

        private void SetFormInstanceVisible(bool isVisible, AddinForm form)
        {
            try
            {
                // Errors are logged per form, so one failing instance does not stop the callers'
                // loops.
                form.IsVisible = isVisible;
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        private SidebarForm[] GetSideBarForms()
        {
            SidebarForm activeForm = null;
            List<SidebarForm> forms = new List<SidebarForm>();

            // Returns the instances with the first active one at index 0 and the rest in index
            // order. Example: [A, B, C] with B active gives [B, A, C]; with no active form, the
            // order is unchanged.
            for (int i = 0; i < sidebarFormCollection.FormInstanceCount; i++)
            {
                SidebarForm form = sidebarFormCollection.FormInstances(i) as SidebarForm;
                if (activeForm == null && form.Active)
                {
                    activeForm = form;
                }
                else
                {
                    forms.Add(form);
                }
            }
            if (activeForm != null)
            {
                forms.Insert(0, activeForm);
            }
            return forms.ToArray();
        }

        private void SyncSelectedItems(IRibbonControl control, bool onlyQuickSync = false, SavingOption savingOption = SavingOption.Contact)
        {
            object obj = null;
            // The target comes from the ribbon control's Context when a control is given, and
            // otherwise from the active explorer; either way, it is released after the command
            // runs.
            if (control != null)
            {
                obj = control.Context;
            }
            else
            {
                obj = AddinContext.App.ActiveExplorer();
            }
            try
            {
                Controller.SyncRangeOfEntitiesCommand.Execute(new SyncRangeOfEntitiesCommandParameter(obj, onlyQuickSync, savingOption));
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(obj, false);
            }
        }

        private void showFirstRunViewTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first, so the first-run view is shown once.
            showFirstRunViewTimer.Stop();
            Controller.ShowFirstRunView();
        }

        private void RefreshExplorerRibbon(Outlook.Explorer explorer)
        {
            Outlook.Selection selection = null;
            bool isMail = false;

            try
            {
                // A null explorer or a failing selection read is logged and treated as not mail.
                selection = explorer.Selection;
                if (selection.Count > 0)
                {
                    // Only the first selected item decides (Outlook indexes from 1), so a mixed
                    // selection that starts with a mail item counts as mail.
                    object objectInSelection = selection[1];

                    try
                    {
                        isMail = objectInSelection is Outlook.MailItem;
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(objectInSelection, false);
                    }
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(selection, false);
            }

            // Skips the updates when nothing changed; for example, moving from one mail item to
            // another keeps lastAllowEmailSyncing true and returns here.
            if (lastAllowEmailSyncing != null && lastAllowEmailSyncing == isMail)
            {
                return;
            }
            lastAllowEmailSyncing = isMail;

            adxrbSyncEmailForExplorer.Visible = isMail;
            adxcbSyncEmailExplorer.Visible = isMail;

            adxrbSyncEmailQuickSyncForExplorer.Visible = isMail;
            adxcbSyncEmailQuickSync.Visible = isMail;


            adxrbSyncEmailAttachmentsForInspector.Visible = isMail;
            adxrbEmailCreateSupportTicketForInspector.Visible = isMail;
            adxrbEmailCreateOpportunityForInspector.Visible = isMail;
            adxrbEmailCreateTaskForInspector.Visible = isMail;


            adxrbEmailCreateSupportTicketForExplorer.Visible = isMail;
            adxrbEmailCreateOpportunityForExplorer.Visible = isMail;
            // The explorer Create Task button stays hidden in both cases, and the command bar
            // Create Task copies that value.
            adxrbEmailCreateTaskForExplorer.Visible = false;

            adxcbCreateSupportTicket.Visible = isMail;
            adxcbCreateOpportunity.Visible = isMail;
            adxcbCreateTask.Visible = adxrbEmailCreateTaskForExplorer.Visible;

            adxSyncEmailRibbonPopupButton.Visible = isMail;
            adxSyncQuickSycnEmailRibbonPopupButton.Visible = isMail;
            // The other popup sync button does the inverse: it is shown only when the first item
            // is not mail.
            adxSyncToTECRMRibbonPopupButton.Visible = !isMail;
        }
    }
}
