/*
 * Lists the properties a command can carry, each tagged with display text and with the converter
 * or editor used to edit it. The TypeConverter and Editor attributes name their types by plain
 * strings, so nothing here ties them to real classes at compile time, and a renamed converter
 * class goes unnoticed until something resolves the string. Members with only a Description get no
 * custom converter or editor from these attributes.
 */
using System.ComponentModel;

namespace PellaRel.Studio.Meta {

	/// <summary>
	/// No member has an explicit value, so each gets its declaration position starting at zero;
	/// inserting or reordering members changes the number of every member after it, which matters
	/// wherever those numbers are stored or compared.
	/// </summary>
	public enum CommandPropertyEnum {
        /// <summary>
        /// This member, IsAttachment, PrintToFile, ShowEditorForm, ProcessOnlyOneRecord and
        /// RunSynchronously all share PossibleBooleanConverter.
        /// </summary>
        [Description("Allow Multicreate")]
        [TypeConverter("PossibleBooleanConverter")]
        AllowMulticreate,
        /// <summary>
        /// ExpressionTextConverter with base UITypeEditor is the editor for every member whose name
        /// ends in Rule, and for several others as well.
        /// </summary>
        [Description("Expression For Command Source")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
		CommandSourceRule,
        /// <summary>
        /// DocumentId, TargetFieldAlias, FileContent, SelectedValue and DocumentIdFieldAlias carry
        /// a Description only.
        /// </summary>
        [Description("Document")]
        DocumentId,
        [Description("Embedded Presentation")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        EmbeddedPresentation,
        [Description("File Filter")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        FileFilter,
        [Description("File Name")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        FileName,
        [Description("Target Field Alias")]
        TargetFieldAlias,
        [TypeConverter("PossibleDialogFormNameConverter")]
        [Description("Form Name")]
		FormName,
        [Description("Expression For ID")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
		IDRule,
        [TypeConverter("PossibleBooleanConverter")]
        [Description("Is Attachment")]
        IsAttachment,
        [Description("Output Argument")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        OutputArgument,
        [TypeConverter("PossibleBooleanConverter")]
        [Description("Print To File")]
        PrintToFile,
        [Description("File Content")]
        FileContent,
        [Description("Selected Value")]
        SelectedValue,
        [Description("Server Filter")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ServerFilter,
        [Description("SQL Script")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        SQLScript,
        /// <summary>
        /// The only member edited through SqlParamsEditor rather than the expression editor.
        /// </summary>
        [Editor("SqlParamsEditor", "UITypeEditor")]
        [Description("SQL Parameters")]
        SQLParameters,
        [TypeConverter("PossibleBooleanConverter")]
        [Description("Show Editor Form")]
        ShowEditorForm,
        [Description("Object ID")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ObjectID,
        /// <summary>
        /// SourceName, TemplateSourceName and SelectFromSourceName share
        /// PossibleDatasourceConverter.
        /// </summary>
        [TypeConverter("PossibleDatasourceConverter")]
        [Description("Source Name")]
        SourceName,
        [Description("Expression Source Name")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        SourceNameRule,
        [TypeConverter("PossibleDatasourceConverter")]
        [Description("Template Source Name")]
        TemplateSourceName,
        [Description("Template Object")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        TemplateObjectId,
        [Description("Expression For Title")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        TitleRule,
        [Description("Expression For File Name")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        FileNameRule,
        [Description("Expression For Action")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ActionRule,
        [Description("Expression For Arguments")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ArgumentsRule,
        [TypeConverter("PossibleBooleanConverter")]
        [Description("Process Only One Record")]
        ProcessOnlyOneRecord,
        [Description("Message Text")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        MessageText,
        [TypeConverter("PossibleDatasourceConverter")]
        [Description("Select From Source Name")]
        SelectFromSourceName,
        // Условия
        [Description("Enabled")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        EnabledRule,
        [Description("Then Value")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ThenValueRule,
        [Description("Else Value")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ElseValueRule,
        [Description("Default Value")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        DefaultValueRule,

        // Действия
        [TypeConverter("PossibleWorkflowResultArgumentConverter")]
        [Description("Workflow Result Argument")]
        ResultArgument,
        /// <summary>
        /// Title has an Editor but no Description attribute, unlike every other member.
        /// </summary>
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        Title,
        [Description("Export File Type")]
        [TypeConverter("ExportFileTypeConverter")]
        ExportFileType,
        [Description("Document ID Field Alias")]
        DocumentIdFieldAlias,
        [Description("Print Queue Name")]
        [TypeConverter("PossiblePrintQueueConverter")]
        PrintQueueName,

        [Description("Warning Text")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        WarningText,

        /// <summary>
        /// ShowWarning is edited as expression text, not through PossibleBooleanConverter.
        /// </summary>
        [Description("Show Warning")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        ShowWarning,

        [Description("Input Argument")]
        [Editor("ExpressionTextConverter", "UITypeEditor")]
        InputArgument,

        /// <summary>
        /// Last member; appending after it keeps the numbers of all earlier members unchanged.
        /// </summary>
        [Description("Run Synchronously")]
        [TypeConverter("PossibleBooleanConverter")]
        RunSynchronously
	}
}
