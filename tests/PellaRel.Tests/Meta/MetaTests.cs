/*
 * Tests the metadata model: XML source definitions are loaded into an InMemoryMetaProvider,
 * rendered back and reloaded, merged onto a parent by inheritance, and converted into mapped
 * metadata. Other facts cover calendar recurrence XML, the date-period filter entries, and errors
 * that are collected as adjust messages rather than thrown. Most tests build their own provider.
 * One registers the default in the static MetaManager and unregisters it in a finally block, since
 * that static state is shared.
 */
using System;
using System.IO;
using System.Linq;
using PellaRel.Common;
using PellaRel.DataService.Meta.Model;
using PellaRel.DataService.Meta.Model.Exceptions;
using PellaRel.Studio.Meta;
using PellaRel.Studio.Meta.ExceptionAdjuster;
using Xunit;

namespace PellaRel.Tests.Meta
{
    /// <summary>
    /// One class, so the tests that register providers in the static MetaManager never run at once.
    /// </summary>
    public class MetaTests
    {
        /// <summary>
        /// A minimal Company source with a key and a name, which the Person source's Reference
        /// field names as its target.
        /// </summary>
        private const string CompanyXml = @"<Source Name=""Company""><Query><Tables><Table Name=""COMPANY""><Fields>
            <Field Name=""ID"" Type=""Key"" /><Field Name=""NAME"" Type=""Name"" /></Fields></Table></Tables></Query></Source>";

        /// <summary>
        /// Person uses every part the load test checks: a filter with a rule operand and parameter,
        /// the rule, the browser layout, editor controls, the calendar and a four-level ribbon.
        /// </summary>
        private const string PersonXml = @"<Source Name=""Person"" Title=""Person"" UseInGUI=""true"">
  <Query><Tables><Table Name=""PERSON"" Alias=""P1""><Fields>
    <Field Name=""ID"" Type=""Key"" />
    <Field Name=""FIRST_NAME"" Title=""First name"" Type=""Name"" IsRecordDescriptor=""true"" />
    <Field Name=""LAST_NAME"" Title=""Last name"" Type=""Name"" />
    <Field Name=""BIRTH_DATE"" Type=""Date"" />
    <Field Name=""COMPANY_ID"" Title=""Company"" Type=""Reference"" SourceName=""Company"" />
    <Field Name=""RECURRENCE_STATE"" Type=""Integer"" />
  </Fields></Table></Tables>
  <Filters><Filter Name=""Vips"" Title=""VIPs"" SourceName=""Person""><Groups><Group GroupType=""GroupAND"" Index=""0""><Content>
    <Condition Operator=""Equals"" Index=""0""><LeftOperand Value=""LAST_NAME"" Type=""Field"" /><RightOperand Value=""Smith"" Type=""Value"" /></Condition>
    <Condition Operator=""Equals"" Index=""1""><LeftOperand Value=""IsVip"" Type=""Rule""><Parameters><Parameter Name=""Level"" Value=""2"" /></Parameters></LeftOperand>
      <RightOperand Value=""1"" Type=""Value"" /></Condition>
  </Content></Group></Groups></Filter></Filters><ServerFilter>P1.BIRTH_DATE IS NOT NULL</ServerFilter></Query>
  <Rules><Rule Name=""IsVip"" ResultType=""Date""><Expression>SELECT 1</Expression><Parameters><Parameter Name=""Level"" Title=""VIP level"" /></Parameters></Rule></Rules>
  <Browser><Columns><Column FieldAlias=""FIRST_NAME"" /></Columns><Layouts><Layout Name=""Default"" DefaultFilter=""Vips"" /></Layouts></Browser>
  <Editor><Controls>
    <Control TypeName=""TextEditControl"" Name=""FirstNameEdit"" FieldAlias=""FIRST_NAME"" />
    <Control TypeName=""LabelControl"" Name=""Hint"">
      <DependentDefaultValues><DependentDefaultValue LeadingFieldAlias=""LAST_NAME"">Mr.</DependentDefaultValue></DependentDefaultValues>
      <ValuesFilters><ValuesFilter Target=""Company"">COUNTRY = 'NZ'</ValuesFilter></ValuesFilters>
    </Control>
  </Controls></Editor>
  <Calendar Active=""true"" SubjectField=""LAST_NAME"" RecurrenceStateExpression=""RECURRENCE_STATE"" />
  <Ribbon><Sets><Set TypeName=""RibbonSet"" Name=""Main""><Tabs><Tab TypeName=""RibbonTab"" Name=""Home""><Groups><Group TypeName=""RibbonGroup"" Name=""Edit"">
    <Tools><Tool TypeName=""ButtonTool"" Name=""New"" /></Tools></Group></Groups></Tab></Tabs></Set></Sets></Ribbon>
</Source>";

        /// <summary>
        /// Loads both sources into the given provider and returns it, so that callers can chain it
        /// into an initializer.
        /// </summary>
        private static InMemoryMetaProvider LoadPersonAndCompany(InMemoryMetaProvider provider)
        {
            provider.Load("", "Company", CompanyXml);
            provider.Load("", "Person", PersonXml);
            return provider;
        }

        [Fact]
        public void SourceXml_LoadsIntoMetaDataSource_AndRendersBack()
        {
            var provider = LoadPersonAndCompany(new InMemoryMetaProvider());
            var reloaded = new InMemoryMetaProvider();
            reloaded.Load("", "Company", CompanyXml);
            // The reloaded provider gets Person from the first provider's rendered XML, so any
            // part that GetXml().Render() loses fails in the loop below.
            reloaded.Load("", "Person", provider.GetDataSource("Person").GetXml().Render());

            // No adjust messages means neither load found anything to correct.
            Assert.Empty(provider.ExceptionAdjustCollector.ExceptionAdjustMessages);
            Assert.Empty(reloaded.ExceptionAdjustCollector.ExceptionAdjustMessages);
            foreach (var person in new[] { provider.GetDataSource("Person"), reloaded.GetDataSource("Person") })
            {
                Assert.Equal("First name", person.GetFieldByAlias("FIRST_NAME").Title);
                var ruleOperand = person.Filters.Single().GetRuleRelatedOperands().Single();
                // Looking up the rule by name ignores case, and the filter operand points at that
                // same rule instance.
                Assert.Same(person.GetFilterRuleByName("isvip"), ruleOperand.Rule);
                Assert.Equal("SELECT 1", ruleOperand.Rule.Expression);
                Assert.Equal("VIP level", ruleOperand.Params.Single().RuleParam.Title);
                // The parameter's value comes from the filter, and its Title comes from the rule's
                // own declaration.
                Assert.Equal("2", ruleOperand.Params.Single().Value);
                // For a rule whose ResultType is Date, the expected value delimiter is a single
                // quote.
                Assert.Equal("'", new MetaFilterCondition().GetValueDelimiterForRule(ruleOperand.Rule));
                Assert.Equal("Vips", person.Browser.Layouts.Single().DefaultFilter);
                // The ServerFilter names P1, so P1 appears among the tables that the server filter
                // needs.
                Assert.True(person.RequiredTables.TablesForServerFilter.Aliases.ContainsKey("P1"));
                // Only the text control names a field, so the label adds nothing to Editor.Fields.
                Assert.Equal("FIRST_NAME", person.Editor.Fields.Single().Alias);
                var hint = person.Editor.Controls.Single();
                Assert.Equal("Mr.", hint.DependentDefaultValues.Items["LAST_NAME"]);
                Assert.Equal("COUNTRY = 'NZ'", hint.ValuesFilters.Items["Company"]);
                // RECURRENCE_STATE is not a browser column but is still required in the browser
                // context, since the calendar's RecurrenceStateExpression names it.
                Assert.Contains(person.GetFieldByAlias("RECURRENCE_STATE"), person.FieldsRequiredInBrowserContext);
                // The ribbon flattens in depth order: set, tab, group, tool.
                Assert.Equal(new[] { "Main", "Home", "Edit", "New" }, person.Ribbon.Containers.Select(c => c.UniqueCode));
            }
        }

        /// <summary>
        /// The tables that SQL on a source needs beyond its joins: the relations' other ends and the tables their
        /// filters name, but never the base table, here DEAL under the alias D1.
        /// </summary>
        [Fact]
        public void AdditionalRequiredTables_FollowRelationsButLeaveOutTheBaseTable()
        {
            // C1 is joined to the base table D1, and U1 is joined to C1 with its own server filter
            // on D1.
            var deal = new InMemoryMetaProvider().Load("", "Deal", @"<Source Name=""Deal""><Query><Tables>
  <Table Name=""DEAL"" Alias=""D1""><Fields><Field Name=""ID"" Type=""Key"" /><Field Name=""COMPANY_ID"" /></Fields>
    <JoinConditions><JoinCondition IsOuterJoin=""true"" MasterTableAlias=""C1"" MasterFieldName=""ID"" DetailFieldName=""COMPANY_ID"" /></JoinConditions></Table>
  <Table Name=""COMPANY"" Alias=""C1""><Fields><Field Name=""ID"" Type=""Key"" /><Field Name=""OWNER_ID"" /></Fields></Table>
  <Table Name=""USERS"" Alias=""U1""><Fields><Field Name=""ID"" Type=""Key"" /><Field Name=""NAME"" /></Fields>
    <JoinConditions><JoinCondition IsOuterJoin=""true"" MasterTableAlias=""C1"" MasterFieldName=""OWNER_ID"" DetailFieldName=""ID"">
      <ServerFilter>D1.ID &gt; 0</ServerFilter></JoinCondition></JoinConditions></Table>
</Tables></Query></Source>");

            // The SQL names only U1, yet C1 comes in as the master of U1's join, while D1, the
            // base table, is left out; the keys are sorted so the test does not depend on their
            // order.
            Assert.Equal(new[] { "C1", "U1" }, RequiredTablesCollection.GetAdditionalRequiredTablesFromSQL(deal, "U1.NAME = 'Ann'").Aliases.Keys.OrderBy(k => k));
        }

        [Fact]
        public void InheritingSource_IsMergedOntoItsParent()
        {
            var provider = LoadPersonAndCompany(new InMemoryMetaProvider());
            // This is a second layer over Person: it sets a new title, replaces or adds PHONE, and
            // adds FAX with no mode.
            var client = provider.Load(@"Custom", "Person", @"<Source Name=""Person"" Title=""Client"" OverrideMode=""Inherit"">
                <Query><Tables><Table Name=""PERSON"" Alias=""P1""><Fields><Field Name=""PHONE"" Type=""Phone"" OverrideMode=""Replace"" /><Field Name=""FAX"" /></Fields></Table></Tables></Query></Source>");

            // Parts the child does not touch, such as the FIRST_NAME title and the filter, come
            // from the parent.
            Assert.Equal("Client", client.Title);
            Assert.Equal("First name", client.GetFieldByAlias("FIRST_NAME").Title);
            Assert.Equal(MetaType.Phone, client.GetFieldByAlias("PHONE").Type);
            Assert.Single(client.Filters);
            // A new element that names no mode inherits, and with no parent element it is left out.
            Assert.Null(client.GetFieldByAlias("FAX"));
            // The missing parent element is recorded under the source name instead of stopping the
            // load.
            Assert.Contains("Parent element is not found!", provider.ErrorsInRefreshMethod["Person"]);
        }

        [Fact]
        public void MetaManager_LoadsTheProviderNamedInSettings_AndMappedMetadataManagerConvertsItsSources()
        {
            // The settings name this test assembly's file, where InMemoryMetaProvider is defined,
            // for MetaManager to load.
            var settings = "AssemblyFileName = " + typeof(InMemoryMetaProvider).Assembly.Location;
            var provider = (InMemoryMetaProvider)MetaManager.RegisterDefault(settings);
            try
            {
                Assert.Same(provider, MetaManager.Default);
                // An unregistered name gives null, not an exception.
                Assert.Null(MetaManager.Get("Other"));
                LoadPersonAndCompany(provider);

                // No provider is passed here; the source comes from the default that was just
                // registered and loaded.
                var person = MappedMetadataManager.Provider.GetByCrmName("Person");

                Assert.Equal("PERSON", person.Table);
                // Underscored columns become camel-cased field names, so FIRST_NAME maps to
                // FirstName, IsRecordDescriptor maps to IsDescriptor, and a Date field maps to the
                // type name DateTime.
                Assert.Equal("FIRST_NAME", person.Fields["FirstName"].Column);
                Assert.True(person.Fields["FirstName"].IsDescriptor);
                Assert.Equal("DateTime", person.Fields["BirthDate"].Type);
                // The COMPANY_ID reference is not a field; it becomes a reference entry named
                // Company with that column and source.
                Assert.False(person.Fields.ContainsKey("CompanyId"));
                Assert.Equal(new[] { "COMPANY_ID" }, person.References["Company"].Columns);
                Assert.Equal("Company", person.References["Company"].Source);
            }
            finally
            {
                // Unregistering in finally keeps the static default from leaking into other tests,
                // even when an assertion fails.
                MetaManager.UnRegisterDefault();
            }
            Assert.Null(MetaManager.Default);
            // Settings with no AssemblyFileName cannot be turned into a provider and throw.
            Assert.Throws<Exception>(() => MetaManager.RegisterDefault("ConnectionName = Main"));
        }

        [Fact]
        public void MappedMetadataFiles_AreCompletedFromTheirCrmSource()
        {
            // A GUID folder under the temp path keeps each run's files apart.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                // The file names only one field, by a lower-case column, and one reference;
                // everything else is filled in from the CRM source Person.
                File.WriteAllText(Path.Combine(folder, "Contact.json"),
                    @"{""Name"":""Contact"",""CrmSource"":""Person"",""Fields"":[{""Name"":""GivenName"",""Column"":""first_name""}],
                       ""References"":[{""Name"":""Company"",""Source"":""Organisation""}]}");
                var mapped = new MappedMetadataProvider { CrmMetaProvider = LoadPersonAndCompany(new InMemoryMetaProvider()) };
                mapped.LoadMappedMetadata(folder, null);

                // Lookup by name ignores case, and the folder's one file yields the one mapped
                // entry.
                var contact = mapped.GetByName("contact");
                Assert.Same(contact, mapped.Single());
                Assert.Equal("Person", contact.Title);
                Assert.Equal("First name", contact.Fields["GivenName"].Title);
                // The field takes its Title and its editable flag from the matched FIRST_NAME
                // column of Person.
                Assert.True(contact.Fields["GivenName"].BelongsToAnEditableTable);
                // An explicitly given reference source is kept, even though no such source is
                // loaded.
                Assert.Equal("Organisation", contact.References["Company"].Source);
                // The declared reference comes first, followed by AodFcCreatedBy and
                // AodFcModifiedBy, which the file does not declare.
                Assert.Equal(new[] { "Company", "AodFcCreatedBy", "AodFcModifiedBy" }, contact.References.Keys);
            }
            finally
            {
                // A recursive delete removes the folder together with the written file.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CalendarRecurrence_XmlIsReadAsWritten()
        {
            var recurrence = new MetaCalendarEventRecurrence
            {
                OccurrenceStartTime = new DateTime(1, 1, 1, 9, 30, 0),
                OccurrenceDuration = TimeSpan.FromMinutes(45),
                PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Monthly,
                PatternType = MetaCalendarEventRecurrencePatternType.Calculated,
                PatternOccurrenceOfDayInMonth = MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth.Second,
                PatternDaysOfWeek = MetaCalendarEventRecurrencePatternDaysOfWeek.Monday | MetaCalendarEventRecurrencePatternDaysOfWeek.Friday,
                PatternInterval = 2,
                RangeStartDate = new DateTime(2026, 3, 1),
                RangeLimit = MetaCalendarEventRecurrenceRangeLimit.LimitByDate,
                RangeEndDate = new DateTime(2026, 12, 31)
            };

            var read = new MetaCalendarEventRecurrence();
            // Writes the recurrence to XML text, parses it back and reads it into a fresh object.
            read.SetXml(XmlItem.Parse(recurrence.GetXml().Render()));

            // The read start time takes its date from RangeStartDate and its time of day from the
            // written OccurrenceStartTime.
            Assert.Equal(new DateTime(2026, 3, 1, 9, 30, 0), read.OccurrenceStartTime);
            Assert.Equal(recurrence.OccurrenceDuration, read.OccurrenceDuration);
            Assert.Equal(recurrence.PatternType, read.PatternType);
            Assert.Equal(recurrence.PatternOccurrenceOfDayInMonth, read.PatternOccurrenceOfDayInMonth);
            Assert.Equal(recurrence.PatternDaysOfWeek, read.PatternDaysOfWeek);
            Assert.Equal(2, read.PatternInterval);
            Assert.Equal(recurrence.RangeLimit, read.RangeLimit);
            Assert.Equal(recurrence.RangeEndDate, read.RangeEndDate);
            // Missing attributes take the documented defaults; an unknown name stops the read.
            read.SetXml(XmlItem.Parse("<CalendarEventRecurrence OccurrenceStartTime=\"2026-01-05 08:00:00\" />"));
            // Missing attributes reset RangeLimit to NoLimit and the duration to one day, even on
            // an object that was read before.
            Assert.Equal(MetaCalendarEventRecurrenceRangeLimit.NoLimit, read.RangeLimit);
            Assert.Equal(TimeSpan.FromDays(1), read.OccurrenceDuration);
            // "EndDate" is not a name of the range limit enum, so the read throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => read.SetXml(XmlItem.Parse("<CalendarEventRecurrence OccurrenceStartTime=\"08:00\" RangeLimit=\"EndDate\" />")));
        }

        [Fact]
        public void DatePeriodConditions_GiveSqlForTheirPeriod()
        {
            var entries = new DateTimeMetaFilterCustomConditionReplacer().EntriesList;
            var thisYear = entries.Single(e => e.EntryName == "This Year");
            // The expected start is the first day of the current year, in the SQL date-time format
            // the entry uses.
            string start = new DateTime(DateTime.Now.Year, 1, 1).ToString(Utils.DateTimeFormatForSql);

            Assert.Equal(typeof(DateTime), thisYear.ApplicableDataType);
            // Equals gives a BETWEEN from the first day to the last day of the year; StartsWith
            // leaves the end's time part unchecked.
            Assert.StartsWith("D BETWEEN '" + start + "' AND '" + DateTime.Now.Year + "-12-31", thisYear.GetExpressionForFieldName("Equals", "D"));
            // LessThan compares with the year's start only.
            Assert.Equal("D < '" + start + "'", thisYear.GetExpressionForFieldName("LessThan", "D"));
            Assert.Equal(12, entries.Count(e => e.EntryName.StartsWith("Any ")));
            // The third month name gives month number 3 in the DATEPART expression.
            Assert.Equal("DATEPART(MONTH, D) = 3", entries.Single(e => e.EntryName == "Any " + DateTimeUtils.GetMonthNames().ElementAt(2)).GetExpressionForFieldName("Equals", "D"));
        }

        [Fact]
        public void Errors_UnknownSourcesAndBadXmlAreReportedNotLost()
        {
            var provider = LoadPersonAndCompany(new InMemoryMetaProvider());
            var mapped = new MappedMetadataProvider { CrmMetaProvider = provider };
            // An unknown CRM source name raises ArgumentException.
            Assert.Throws<ArgumentException>(() => mapped.GetByCrmName("Nobody"));
            // Orphan has a Reference field that names no SourceName, and a browser column whose
            // field alias does not exist.
            provider.Load("", "Orphan", @"<Source Name=""Orphan""><Query><Tables><Table Name=""ORPHAN""><Fields>
                <Field Name=""ID"" Type=""Key"" /><Field Name=""OWNER_ID"" Type=""Reference"" /></Fields></Table></Tables></Query>
                <Browser><Columns><Column FieldAlias=""NOPE"" /></Columns></Browser></Source>");
            // Converting Orphan's references throws MetadataReferenceException.
            Assert.Throws<MetadataReferenceException>(() => mapped.ConvertMetadataReferences("Orphan"));

            // The bad column gives the only adjust message, and it asks for the element to be
            // removed.
            var message = provider.ExceptionAdjustCollector.ExceptionAdjustMessages.Single();
            Assert.Equal(AdjustTypeEnum.RemoveAnyElement, message.AdjustType);
            string fix = provider.ExceptionAdjustCollector.GetAdjusterForExceptionMessage(message).GetAdjustCommand(message, 7);
            // The command deletes the first Column element whose FieldAlias matches.
            Assert.Contains("delete (//Column[@FieldAlias=\"NOPE\"])[1]", fix);

            provider.Load("", "Broken", "<Source Name=");
            // Truncated XML is not thrown; the parse failure becomes the newest adjust message.
            Assert.Contains("Failed to parse", provider.ExceptionAdjustCollector.ExceptionAdjustMessages.Last().ProblemDescription);
        }
    }
}
