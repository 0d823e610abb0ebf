/*
 * Lists the command kinds that meta definitions refer to, with metadata attached to members as
 * attributes. Some members carry a Description string. ActionImport and Script carry
 * CommandVisible(false). Members that have a CommandPropertyList name the CommandPropertyEnum
 * values tied to that command. Values are implicit and run from None = 0 upward in declaration
 * order, so a member's position sets its number. A member without one of these attributes simply
 * has none attached; nothing here supplies a fallback.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Because values are implicit, inserting or reordering a member renumbers every member after
    /// it. For example, Calendar is 11 now and would become 12 if a member were added before it,
    /// and any number already stored would then map to a different command.
    /// </summary>
    public enum MetaCommandType
    {
        /// <summary>
        /// None is 0, which is also the value of an unset MetaCommandType field. Its description is
        /// (none) rather than the member name.
        /// </summary>
        [Description("(none)")]
        None,
        /// <summary>
        /// ActionImport and Script are the only members marked CommandVisible(false).
        /// </summary>
        [CommandVisible(false)]
        ActionImport,
        Browser,
        /// <summary>
        /// Each Browser description is the member name with a dot after Browser. Browser and
        /// BrowserAsTreeView have no Description.
        /// </summary>
        [Description("Browser.Add")]
        BrowserAdd,
        BrowserAsTreeView,
        [Description("Browser.Delete")]
        BrowserDelete,
        /// <summary>
        /// BrowserOpen pairs two rule properties with ShowWarning and WarningText. RunSQLScript and
        /// ExecProcedure also list that same warning pair.
        /// </summary>
        [Description("Browser.Open")]
        [CommandPropertyList(
            CommandPropertyEnum.SourceNameRule,
            CommandPropertyEnum.IDRule,
            CommandPropertyEnum.ShowWarning,
            CommandPropertyEnum.WarningText)]
        BrowserOpen,
        [Description("Browser.UpdateObject")]
        [CommandPropertyList(CommandPropertyEnum.ProcessOnlyOneRecord)]
        BrowserUpdateObject,
        [Description("Browser.ShowForm")]
        BrowserShowForm,
        [Description("Browser.AssignTo")]
        BrowserAssignTo,
        [Description("Browser.DataExport")]
        BrowserDataExport,
        Calendar,
        /// <summary>
        /// CreateNewEntry has the longest list, with seven properties; the leading commas are only
        /// layout.
        /// </summary>
        [CommandPropertyList(
            CommandPropertyEnum.AllowMulticreate
            ,CommandPropertyEnum.EmbeddedPresentation
            ,CommandPropertyEnum.ShowEditorForm
            ,CommandPropertyEnum.SourceName
            ,CommandPropertyEnum.TemplateSourceName
            ,CommandPropertyEnum.TemplateObjectId
            ,CommandPropertyEnum.TargetFieldAlias
            )]
        CreateNewEntry,
        [CommandPropertyList(
            CommandPropertyEnum.FileName,
            CommandPropertyEnum.IsAttachment,
            CommandPropertyEnum.DocumentId)]
        CreateNewDocument,
        [CommandPropertyList(
            CommandPropertyEnum.PrintToFile,
            CommandPropertyEnum.SourceName,
            CommandPropertyEnum.EmbeddedPresentation)]
        Print,
        Refresh,
        Report,
        [CommandVisible(false)]
        Script,
        SaveAndClose,
        SelectAndCreate,
        SelectAndUpdate,
        /// <summary>
        /// SelectAndCreateRelation and SelectAndUpdateRelation share the single
        /// SelectFromSourceName property. SelectAndCreate, SelectAndUpdate and SelectAndRemove list
        /// no properties.
        /// </summary>
        [CommandPropertyList(CommandPropertyEnum.SelectFromSourceName)]
        SelectAndCreateRelation,
        [CommandPropertyList(CommandPropertyEnum.SelectFromSourceName)]
        SelectAndUpdateRelation,
        SelectAndRemove,
        SetEntryData,
        [CommandPropertyList(
            CommandPropertyEnum.FileFilter,
            CommandPropertyEnum.FileName,
            CommandPropertyEnum.FormName,
            CommandPropertyEnum.SelectedValue,
            CommandPropertyEnum.ServerFilter,
            CommandPropertyEnum.SourceName)]
        ShowDialog,
        TagEditor,
        [CommandPropertyList(
         CommandPropertyEnum.SourceName,
         CommandPropertyEnum.EmbeddedPresentation,
         CommandPropertyEnum.DocumentIdFieldAlias)]
        View,
        /// <summary>
        /// Wizard, AddReportInQueue and UploadUblObject pair ObjectID with SourceName.
        /// AddDocumentInQueue lists ObjectID without SourceName.
        /// </summary>
        [CommandPropertyList(
            CommandPropertyEnum.ObjectID,
            CommandPropertyEnum.SourceName)]
        Wizard,
        WizardWPF,
        TimeZone,
        Recurrence,
        /// <summary>
        /// RunSQLScript and ExecProcedure share SQLScript, SQLParameters, ShowWarning and
        /// WarningText. RunSQLScript adds SelectedValue, while ExecProcedure adds OutputArgument
        /// and InputArgument.
        /// </summary>
        [CommandPropertyList(
            CommandPropertyEnum.SQLScript,
            CommandPropertyEnum.SQLParameters,
            CommandPropertyEnum.SelectedValue,
            CommandPropertyEnum.ShowWarning,
            CommandPropertyEnum.WarningText)]
        RunSQLScript,
        SendReport,
        [CommandPropertyList(
            CommandPropertyEnum.PrintToFile,
            CommandPropertyEnum.FileName)]
        PrintReport,
        [CommandPropertyList(
            CommandPropertyEnum.Title,
            CommandPropertyEnum.ResultArgument,
            CommandPropertyEnum.RunSynchronously)]
        ExecuteWorkflow,
        TerminateWorkflow,
        [CommandPropertyList(
            CommandPropertyEnum.FileNameRule,
            CommandPropertyEnum.ActionRule,
            CommandPropertyEnum.ArgumentsRule)]
        ShellExecute,
        ImportEmailTemplate,
        ImportDataSource,
        ExportDataSource,
        ImportDictionary,
        ExportDictionary,
        NewDataSource,
        EditDataSource,
        ValidateDataSource,
        RevertDataSource,
        /// <summary>
        /// EnabledRule appears on six members: WarningDialog, YesNoConditionDialog,
        /// AddReportInQueue, AddDocumentInQueue, UploadUblObject and DownloadUblObject. MessageText
        /// is shared by WarningDialog, YesNoConditionDialog and ValidateData.
        /// </summary>
        [CommandPropertyList(
            CommandPropertyEnum.EnabledRule,
            CommandPropertyEnum.MessageText)]
        WarningDialog,
        SplitItems,
        /// <summary>
        /// YesNoConditionDialog and SetExecutionContext both list DefaultValueRule and
        /// OutputArgument. Only YesNoConditionDialog adds ThenValueRule and ElseValueRule.
        /// </summary>
        [CommandPropertyList(
            CommandPropertyEnum.EnabledRule,
            CommandPropertyEnum.DefaultValueRule,
            CommandPropertyEnum.MessageText,
            CommandPropertyEnum.OutputArgument,
            CommandPropertyEnum.ThenValueRule,
            CommandPropertyEnum.ElseValueRule)]
        YesNoConditionDialog,
        [CommandPropertyList(
            CommandPropertyEnum.DefaultValueRule,
            CommandPropertyEnum.OutputArgument)]
        SetExecutionContext,
        Dashboard,
        Conversation,
        RemoveFromTargetList,
        Copy,
        EzidebitBankDetails,
        ManageCustomIcons,
        [CommandPropertyList(
            CommandPropertyEnum.ActionRule,
            CommandPropertyEnum.MessageText)]
        ValidateData,
        NewCall,
        [CommandPropertyList(
            CommandPropertyEnum.ExportFileType,
            CommandPropertyEnum.FileName)]
        SaveReportToFile,
        EDIExport,
        ExportPriceList,
        ExportAdClicksConversions,
        CustomRequest,
        [CommandPropertyList(CommandPropertyEnum.DocumentIdFieldAlias)]
        DeleteDocumentAndEntry,
        AddNewContactRole,
        FastGrid_AddProducts,
        [CommandPropertyList(
            CommandPropertyEnum.ObjectID,
            CommandPropertyEnum.SourceName,
            CommandPropertyEnum.EnabledRule,
            CommandPropertyEnum.PrintQueueName)]
        AddReportInQueue,
        CreateProductForRequest,
        [CommandPropertyList(
            CommandPropertyEnum.ShowWarning,
            CommandPropertyEnum.WarningText,
            CommandPropertyEnum.SQLScript,
            CommandPropertyEnum.SQLParameters,
            CommandPropertyEnum.OutputArgument,
            CommandPropertyEnum.InputArgument)]
        ExecProcedure,
        [CommandPropertyList(
            CommandPropertyEnum.ObjectID,
            CommandPropertyEnum.EnabledRule,
            CommandPropertyEnum.PrintQueueName)]
        AddDocumentInQueue,
        [CommandPropertyList(
            CommandPropertyEnum.ObjectID,
            CommandPropertyEnum.SourceName,
            CommandPropertyEnum.EnabledRule)]
        UploadUblObject,
        [CommandPropertyList(
            CommandPropertyEnum.SourceName,
            CommandPropertyEnum.EnabledRule)]
        DownloadUblObject,
        /// <summary>
        /// TemplateBrowser is last and holds the highest value. Adding new members after it is the
        /// only change that leaves every existing number as it is.
        /// </summary>
        TemplateBrowser,
    }
}
