/*
 * Exercises shared add-in helpers: settings with a default CRM database, conversion of dates to
 * local time, a blocking stack of tasks, and the flattening of aggregate exceptions into text.
 * Each fact builds its inputs in place and checks the results directly. Only the settings fact
 * needs a subclass, which overrides the default-database hooks so the test controls what Settings
 * reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;
using Xunit;

namespace PellaRel.Tests.AddinCommon
{
    public class CommonTests
    {
        /// <summary>
        /// Holds the default database in a public field, so GetDefaultDatabase returns exactly what
        /// SetDefaultDatabase last stored.
        /// </summary>
        private class StoredSettings : Settings
        {
            public KeyValuePair<Guid, string>? Stored;
            protected override KeyValuePair<Guid, string>? GetDefaultDatabase() { return Stored; }
            protected override void SetDefaultDatabase(KeyValuePair<Guid, string>? value) { Stored = value; }
        }

        [Fact]
        public void Settings_SelectDatabaseAndCopyForEditing()
        {
            // The server URL and both lists are filled here because a bare Settings cannot be
            // copied, as the last assert shows.
            var settings = new StoredSettings { CrmServerUrl = "http://crm", FoldersToSync = new List<string> { "Contacts" }, EmailFoldersForAutoSync = new List<string>() };
            var sales = new KeyValuePair<Guid, string>(Guid.NewGuid(), "Sales");
            // Adding a known database leaves MultiDbMode off. Only setting a default turns it on
            // and fills CurrentDatabaseGuid with the key's string form.
            Assert.False(settings.MultiDbSelector.MultiDbMode);
            settings.MultiDbSelector.Databases.Add(sales.Key, sales.Value);
            Assert.False(settings.MultiDbSelector.MultiDbMode);
            Assert.Null(settings.CurrentDatabaseGuid);
            settings.MultiDbSelector.DefaultDatabase = sales;
            Assert.True(settings.MultiDbSelector.MultiDbMode);
            Assert.Equal(sales.Key.ToString(), settings.CurrentDatabaseGuid);
            Assert.Equal("Sales", settings.MultiDbSelector.DefaultDatabaseTitle);

            // The copy must not share the folder list or the flags with the original: adding
            // "Other" to the copy leaves the original with just "Contacts", yet the default
            // database carries over.
            var copy = settings.Copy();
            copy.FoldersToSync.Add("Other");
            copy.AutoSynch = true;
            Assert.Equal(new[] { "Contacts" }, settings.FoldersToSync);
            Assert.False(settings.AutoSynch);
            Assert.Equal(sales.Key.ToString(), copy.CurrentDatabaseGuid);


            // A new server or user makes the known databases and the default stale.
            settings.CrmUser = "ann";
            // For the same cleared state, DefaultDatabaseGuid reads as an empty string while
            // CurrentDatabaseGuid reads as null.
            Assert.Empty(settings.MultiDbSelector.Databases);
            Assert.Null(settings.CurrentDatabaseGuid);
            Assert.Equal(string.Empty, settings.MultiDbSelector.DefaultDatabaseGuid);
            Assert.Throws<ArgumentNullException>(() => new Settings().Copy());
        }

        [Fact]
        public void DateTimeExtension_ConvertsToLocalAndDropsMilliseconds()
        {
            // The 750 ms show the dropping: 10:15:30.750 UTC comes back as 10:15:30 in the
            // machine's local zone, with Kind Local.
            var utc = new DateTime(2020, 6, 1, 10, 15, 30, 750, DateTimeKind.Utc);
            var local = ((DateTime?)utc).ConvertAnyDateTimeToLocal(DateTimeKind.Utc).Value;
            Assert.Equal(DateTimeKind.Local, local.Kind);
            Assert.Equal(utc.AddMilliseconds(-750).ToLocalTime(), local);

            // An Unspecified time passed as Local keeps its clock value, loses its 500 ms and is
            // only relabelled with Kind Local.
            var unspecified = new DateTime(2020, 6, 1, 10, 15, 30, 500);
            var relabelled = ((DateTime?)unspecified).ConvertAnyDateTimeToLocal(DateTimeKind.Local).Value;
            Assert.Equal(new DateTime(2020, 6, 1, 10, 15, 30), relabelled);
            Assert.Equal(DateTimeKind.Local, relabelled.Kind);

            // A null date passes through as null.
            Assert.Null(((DateTime?)null).ConvertAnyDateTimeToLocal(DateTimeKind.Utc));
            // An unknown zone id given as the third argument must throw; ThrowsAny accepts any
            // exception type.
            Assert.ThrowsAny<Exception>(() => ((DateTime?)unspecified).ConvertAnyDateTimeToLocal(DateTimeKind.Local, "No Such Zone"));
        }

        [Fact]
        public void TasksStack_HandsOutLastPushedFirstAndStopsAfterCompletion()
        {
            // Tasks come back in last-in, first-out order, and the same instances are returned.
            var stack = new TasksStack();
            Task first = Task.FromResult(1), second = Task.FromResult(2);
            stack.Push(first);
            stack.Push(second);
            Assert.Same(second, stack.Pop());
            Assert.Same(first, stack.Pop());

            // Pop on an empty stack blocks, so the task is still running after 100 ms.
            // CompletePushing then releases it with a null result within 5 s.
            var waiting = Task.Factory.StartNew(() => stack.Pop());
            Assert.False(waiting.Wait(100));
            stack.CompletePushing();
            Assert.True(waiting.Wait(5000));
            Assert.Null(waiting.Result);

            // Once pushing is completed, Pop returns null even though a task was just pushed.
            stack.Push(first);
            Assert.Null(stack.Pop());
        }

        [Fact]
        public void ExceptionHelper_FlattensAggregatesIntoOneMessagePerLine()
        {
            // The three inner exceptions cover the flattening rules. A wrapped exception
            // contributes its inner cause instead of its own message, a nested aggregate is
            // unwrapped to its message, and a JSON-looking message is kept whole.
            var aggregate = new AggregateException(
                new InvalidOperationException("outer", new Exception("inner cause")),
                new AggregateException(new Exception("nested")),
                new Exception("{\"ExceptionMessage\":\"Login failed\",\"Code\":1}"));
            // The title comes first, then each message on its own line, so the result is split on
            // Environment.NewLine.
            var lines = ExceptionHelper.ProcessAggregationException("Sync failed", aggregate).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(new[] { "Sync failed", "inner cause", "nested", "{\"ExceptionMessage\":\"Login failed\",\"Code\":1}" }, lines);
            // With the flag set, a JSON message is reduced to its ExceptionMessage value, here
            // "Login failed".
            Assert.Equal("Login failed", ExceptionHelper.ProcessAggregationException(aggregate.InnerExceptions[2], true));

            // Passing null makes RethrowAggregateException return without throwing.
            ExceptionHelper.RethrowAggregateException(null);
            // Given a title and a cause, it throws a plain Exception whose message is the title
            // and the cause's message on two lines.
            var thrown = Assert.Throws<Exception>(() => ExceptionHelper.RethrowAggregateException("Title", new Exception("cause")));
            Assert.Equal("Title" + Environment.NewLine + "cause", thrown.Message);
        }
    }
}
