// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the enumerations
// that the add-in names, with the values the real object model gives them.
using System;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
        olTaskItem = 3,
        olJournalItem = 4,
        olNoteItem = 5,
        olPostItem = 6,
        olDistributionListItem = 7
    }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3,
        olFolderOutbox = 4,
        olFolderSentMail = 5,
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderContacts = 10,
        olFolderDrafts = 16
    }

    public enum OlNavigationModuleType
    {
        olModuleMail = 0,
        olModuleCalendar = 1,
        olModuleContacts = 2,
        olModuleTasks = 3,
        olModuleJournal = 4,
        olModuleNotes = 5,
        olModuleFolderList = 6,
        olModuleShortcuts = 7,
        olModuleSolutions = 8
    }

    public enum OlGroupType
    {
        olCustomFoldersGroup = 0,
        olMyFoldersGroup = 1,
        olPeopleFoldersGroup = 2,
        olOtherFoldersGroup = 3,
        olFavoriteFoldersGroup = 4,
        olRoomsGroup = 5
    }

    /// <summary>
    /// Outlook's OlObjectClass has a value for every object class, but this stub keeps only these
    /// two.
    /// </summary>
    public enum OlObjectClass
    {
        olFolder = 2,
        olNavigationGroup = 175
    }

    public enum OlAccountType
    {
        olExchange = 0,
        olImap = 1,
        olPop3 = 2,
        olHttp = 3,
        olEas = 4,
        olOtherAccount = 5
    }

    public enum OlSensitivity
    {
        olNormal = 0,
        olPersonal = 1,
        olPrivate = 2,
        olConfidential = 3
    }

    public enum OlImportance
    {
        olImportanceLow = 0,
        olImportanceNormal = 1,
        olImportanceHigh = 2
    }

    public enum OlMailRecipientType
    {
        olOriginator = 0,
        olTo = 1,
        olCC = 2,
        olBCC = 3
    }

    public enum OlRecurrenceType
    {
        olRecursDaily = 0,
        olRecursWeekly = 1,
        olRecursMonthly = 2,
        olRecursMonthNth = 3,
        olRecursYearly = 5,
        olRecursYearNth = 6
    }

    [Flags]
    public enum OlDaysOfWeek
    {
        olSunday = 1,
        olMonday = 2,
        olTuesday = 4,
        olWednesday = 8,
        olThursday = 16,
        olFriday = 32,
        olSaturday = 64
    }

    public enum OlEditorType
    {
        olEditorText = 1,
        olEditorHTML = 2,
        olEditorRTF = 3,
        olEditorWord = 4
    }

    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
        olPromptForSave = 2
    }

    public enum OlAttachmentType
    {
        olByValue = 1,
        olByReference = 4,
        olEmbeddeditem = 5,
        olOLE = 6
    }

    public enum OlUserPropertyType
    {
        olOutlookInternal = 0,
        olText = 1,
        olNumber = 3,
        olDateTime = 5,
        olYesNo = 6
    }
}

namespace Microsoft.Office.Core
{
    // The add-in only aliases this namespace; one type keeps the namespace in the assembly.
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }
}
