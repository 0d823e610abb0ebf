/*
 * Holds process-wide state for the Outlook add-in: the registered Application, its major version,
 * online status, a fatal-error flag and lazily cached account facts. Register must run first, on
 * the thread that is to count as the main thread, because several members read App without a null
 * check and GUIContext.MainThreadId is taken from the caller. Folder listings go through
 * OutlookFolderHelper and return only paths, and each listing releases the explorer it borrows.
 * COM objects taken from Outlook here are handed to Marshalling.ReleaseOutlookObject in finally
 * blocks, so a failure part way does not leave them held.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context.Abstract;
using PellaRel.Addin.Outlook.Context.Model;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace PellaRel.Addin.Outlook.Context
{
    public static class AddinContext
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Compare these with OutlookVersion, which holds only the part of the version string
        /// before the first dot.
        /// </summary>
        public const int VersionNumber_Outlook2003 = 11;
        public const int VersionNumber_Outlook2007 = 12;
        public const int VersionNumber_Outlook2010 = 14;
        public const int VersionNumber_Outlook2013 = 15;

        private static bool isOnline;

        private static FoldersSubscriber foldersSubscriber;

        public static event Action<bool> IsOnlineChanged;

        /// <summary>
        /// The setter raises IsOnlineChanged on every assignment, including one that repeats the
        /// current value, so handlers must tolerate duplicate notifications.
        /// </summary>
        public static bool IsOnline
        {
            get
            {
                return isOnline;
            }
            set
            {
                isOnline = value;
                if(IsOnlineChanged != null)
                {
                    IsOnlineChanged(isOnline);
                }
            }
        }

        /// <summary>
        /// Set only by Register and cleared by Unregistry; null before the first Register.
        /// </summary>
        public static Application App
        {
            get;
            private set;
        }

        /// <summary>
        /// Null until Register runs; Unregistry does not reset it, so it keeps the last parsed
        /// value.
        /// </summary>
        public static int? OutlookVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Stored in GUIContext rather than here, so both classes read and write the same
        /// scheduler.
        /// </summary>
        public static TaskScheduler MainThreadScheduler
        {
            get
            {
                return GUIContext.MainThreadScheduler;
            }

            set
            {
                GUIContext.MainThreadScheduler = value;
            }
        }

        /// <summary>
        /// Creates the one FoldersSubscriber that SubscribeFolders and UnsubscriberFolders both use
        /// for the life of the process.
        /// </summary>
        static AddinContext()
        {
            foldersSubscriber = new FoldersSubscriber();
        }

        /// <summary>
        /// Null means not yet computed; Unregistry, and Register when replacing an application,
        /// reset it so the next read queries the accounts again.
        /// </summary>
        private static bool? isExchangeServerUsed;

        public static bool IsExchangeServerUsed
        {
            get
            {
                if(isExchangeServerUsed == null)
                {
                    // Without an application the getter answers false but caches nothing, so a
                    // read after Register still queries Outlook.
                    if(App == null)
                    {
                        return false;
                    }

                    var session = App.Session;
                    var accounts = session.Accounts;
                    try
                    {
                        // Outlook collections are 1-based, so i runs from 1 to Count. The first
                        // Exchange account ends the scan; if none matches, the field is still null
                        // after the loop and is set to false below.
                        for(int i = 1; i <= accounts.Count; i++)
                        {
                            var account = accounts[i];
                            try
                            {
                                var type = account.AccountType;
                                if(type == OlAccountType.olExchange)
                                {
                                    isExchangeServerUsed = true;
                                    break;
                                }
                            }
                            finally
                            {
                                // Each account is released even when reading AccountType throws.
                                Marshalling.ReleaseOutlookObject(account);
                            }
                        }
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(accounts);
                        Marshalling.ReleaseOutlookObject(session);
                    }

                    if(isExchangeServerUsed == null)
                    {
                        log.Info("Exchange Server is not used.");
                        isExchangeServerUsed = false;
                    }
                    else
                    {
                        log.Info("Exchange Server is used.");
                    }
                }

                return isExchangeServerUsed.Value;
            }
        }

        private static List<string> accountEmails;

        public static List<string> AccountEmails
        {
            get
            {
                // Built once on first read and then returned as the same list instance.
                // App.Session is read without a null check, so Register must have run.
                if(accountEmails == null)
                {
                    accountEmails = new List<string>();
                    var session = App.Session;
                    var accounts = session.Accounts;
                    try
                    {
                        // With zero accounts the cached list stays empty; with several, only the
                        // SMTP address of the first one is taken.
                        if(accounts.Count > 0)
                        {
                            var account = accounts[1];
                            try
                            {
                                accountEmails.Add(account.SmtpAddress);
                            }
                            finally
                            {
                                Marshalling.ReleaseOutlookObject(account);
                            }

                            // Actually, we allow to use only first email account.
                            // Outlook supports different accounts, but PellaRel has 
                            // its own account with associated email.
                        }
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(accounts);
                        Marshalling.ReleaseOutlookObject(session);
                    }
                }

                return accountEmails;
            }
        }

        /// <summary>
        /// Checked by ThrowExceptionIfFatalError. Once set, every guarded call fails until the flag is
        /// cleared.
        /// </summary>
        public static bool IsFatalError { get; set; }

        /// <summary>
        /// Raised by DoEvents, at most once per 400 ms.
        /// </summary>
        public static event Action OnDoEvents;

        public static void Register(Application app)
        {
            // The cached Exchange flag described the previous application, so replacing it clears
            // the flag.
            if(App != null)
            {
                isExchangeServerUsed = null;
            }

            App = app;
            // Keeps the digits before the first dot, so "12.3.4" yields 12; a version string with
            // no dot makes Substring throw.
            OutlookVersion = Convert.ToInt32(app.Version.Substring(0, app.Version.IndexOf('.')));
            // Whatever thread calls Register is recorded as the main thread.
            GUIContext.MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static void Unregistry()
        {
            isExchangeServerUsed = null;
            App = null;
        }

        /// <summary>
        /// Borrows the active explorer to reach the navigation pane, copies out only the folder
        /// paths, and releases the explorer even if the listing throws.
        /// </summary>
        public static IList<string> GetContactFolderList()
        {
            var explorer = App.ActiveExplorer();
            try
            {
                return OutlookFolderHelper.GetFolderList(
                    App, explorer, OlNavigationModuleType.olModuleContacts).Select(f => f.Path).ToList();
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(explorer);
            }
        }

        public static IList<string> GetCalendarFolderList()
        {
            var explorer = App.ActiveExplorer();
            try
            {
                return OutlookFolderHelper.GetFolderList(
                    App, explorer, OlNavigationModuleType.olModuleCalendar).Select(f => f.Path).ToList();
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(explorer);
            }
        }

        /// <summary>
        /// Unlike contacts and calendar, mail folders are not read from the navigation pane;
        /// OutlookFolderHelper walks the default store instead.
        /// </summary>
        public static IList<string> GetEmailFolderList()
        {
            var explorer = App.ActiveExplorer();
            try
            {
                return OutlookFolderHelper.GetFolderList(
                    App, explorer, OlNavigationModuleType.olModuleMail).Select(f => f.Path).ToList();
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(explorer);
            }
        }

        /// <summary>
        /// Starts at type initialization, so the first DoEvents call fires only if more than 400 ms
        /// have passed since then.
        /// </summary>
        private static DateTime lastDoEventsTime = DateTime.Now;

        public static void DoEvents()
        {
            var now = DateTime.Now;
            var dt = now.Subtract(lastDoEventsTime);

            // Throttle: with calls 100, 300 and 500 ms after the last firing, only the 500 ms call
            // raises OnDoEvents and resets the timestamp; a gap of exactly 400 ms does not
            // qualify.
            if(dt.TotalMilliseconds > 400.0)
            {
                if(OnDoEvents != null)
                {
                    OnDoEvents();
                }

                lastDoEventsTime = now;
            }
        }

        /// <summary>
        /// Walks a COM collection and releases each element right after doAction sees it, so
        /// doAction must not keep the object. Returning true from doAction stops the walk early,
        /// but that element is still released first; the ref argument itself is not reassigned.
        /// </summary>
        public static void NonLeakEnumerator(ref IEnumerable enumerableCOMCollection, Func<object, bool> doAction)
        {
            var enumerator = enumerableCOMCollection.GetEnumerator();

            while(enumerator.MoveNext())
            {
                var current = enumerator.Current;
                var doBreak = doAction(current);
                Marshalling.ReleaseOutlookObject(current);
                if(doBreak)
                {
                    break;
                }
            }

            // When the enumerator is a runtime adapter around a COM enumerator, the wrapped COM
            // object is released as well; the collection is released last.
            var ca = enumerator as ICustomAdapter;
            if(ca != null)
            {
                Marshalling.ReleaseOutlookObject(ca.GetUnderlyingObject());
            }

            Marshalling.ReleaseOutlookObject(enumerableCOMCollection);
        }

        /// <summary>
        /// Plain type tests against the interop item interfaces; a null argument gives false.
        /// </summary>
        public static bool IsOutlookContact(object outlookItem)
        {
            return outlookItem is ContactItem;
        }

        public static bool IsOutlookMail(object outlookItem)
        {
            return outlookItem is MailItem;
        }

        public static bool IsOutlookAppointment(object outlookItem)
        {
            return outlookItem is AppointmentItem;
        }

        public static void SubscribeFolders(Settings settings, Func<IFolderEvents> folderEventsCreator)
        {
            foldersSubscriber.Subscribe(settings, folderEventsCreator);
        }

        public static void UnsubscriberFolders()
        {
            foldersSubscriber.Unsubscribe();
        }

        /// <summary>
        /// Once IsFatalError is set, every call here throws until the flag is cleared.
        /// </summary>
        public static void ThrowExceptionIfFatalError()
        {
            if(IsFatalError)
            {
                throw new Exception("Fatal Error. Restart Outlook.");
            }
        }

        /// <summary>
        /// Flattens a folder tree depth-first into entries of the form FolderPath, a dash, then
        /// DefaultItemType, with each parent listed before its descendants.
        /// </summary>
        private static List<string> GetSubfolders(MAPIFolder folder)
        {
            List<string> result = new List<string>();
            var folders = folder.Folders;
            try
            {
                if(folders.Count > 0)
                {
                    for(int i = 1; i <= folders.Count; i++)
                    {
                        MAPIFolder f = folders[i];
                        try
                        {
                            result.Add(f.FolderPath + "-" + f.DefaultItemType.ToString());
                            result.AddRange(GetSubfolders(f));
                        }
                        finally
                        {
                            Marshalling.ReleaseOutlookObject(f);
                        }
                    }
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(folders);
            }

            return result;
        }
    }
}
