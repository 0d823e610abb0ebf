/*
 * Tests PellaRel.Common helpers: extension methods for empty and null checks, text comparison and
 * conversion with defaults, date parsing and formatting, string encryption with a key the caller
 * passes, and mapping between CLR types, DbType and SqlDbType. The last fact starts a WCF host and
 * client pair by name and checks that a server exception's text does not reach the client. Each
 * fact stands alone, and the host is disposed at the end of its using block.
 */
using System;
using System.Data;
using System.ServiceModel;
using System.Text;
using PellaRel.Common;
using Xunit;

namespace PellaRel.Tests.Common
{
    public class UtilsTests
    {
        [Fact]
        public void ExtensionForms_CompareAndConvert()
        {
            // IsEmpty counts both "" and DBNull as empty, but a boxed zero is not empty.
            Assert.True("".IsEmpty());
            Assert.True(DBNull.Value.IsEmpty());
            Assert.False(((object)0).IsEmpty());
            Assert.True(((DateTime?)null).IsNull());
            // SameText ignores case and SameStr does not.
            Assert.True("Abc".SameText("aBC"));
            Assert.False("Abc".SameStr("aBC"));
            // NVL returns the fallback when the value is DBNull, here null.
            Assert.Null(DBNull.Value.NVL(null));
            Assert.Equal("a", "a".NVL("b"));

            Assert.Equal(12, ((object)"12").ToInt());
            // Text that does not parse as a number gives the default passed in, 500.
            Assert.Equal(500, ((object)"12x").ToInt(500));
            Assert.True(((object)"Yes").ToBool());
            // "Yes" reads as true, unknown text falls back to the default, and a decimal 1 also
            // reads as true.
            Assert.True(((object)"maybe").ToBool(true));
            Assert.True(((object)1m).ToBool());
            Assert.Equal("FirstName", "FIRST_NAME".UnderscoredToCamelCase());
            // Reads "name = value" lines, with or without spaces around the equals sign; a missing
            // name gives the default.
            Assert.Equal("2", Utils.GetOptionFromText("A = 1\nB= 2", "B"));
            Assert.Equal("none", Utils.GetOptionFromText("A = 1", "C", "none"));
            Assert.True(Utils.IsValidEMail("anna.berg@example.com"));
            Assert.False(Utils.IsValidEMail("anna.berg"));
        }

        [Fact]
        public void Dates_ParseAndFormatInTheApplicationsFormats()
        {
            // ToDate parses the year-month-day form with time; bad text gives the fallback, and a
            // null object gives DBNull.
            Assert.Equal(new DateTime(2020, 1, 15, 10, 30, 0), Utils.ToDate("2020-01-15 10:30:00"));
            var fallback = new DateTime(2001, 2, 3);
            Assert.Equal(fallback, Utils.ToDate("not a date", fallback));
            Assert.Equal(DBNull.Value, Utils.ToDate((object)null));
            // The SQL date string keeps only the date and drops the time.
            Assert.Equal("2020-01-15", Utils.DateToStrForSql(new DateTime(2020, 1, 15, 10, 30, 0)));
            // StrToDateTimeEx reads day first; a day of 32 and a month of 13 raise
            // FormatException.
            Assert.Equal(new DateTime(2020, 1, 15, 10, 30, 0), Utils.StrToDateTimeEx("15/01/2020 10:30"));
            Assert.Throws<FormatException>(() => Utils.StrToDateTimeEx("32/13/2020"));

            var months = DateTimeUtils.GetMonthNames();
            Assert.Equal(12, months.Length);
            Assert.Equal("January", months[0]);
            Assert.Equal("December", months[11]);
        }

        [Fact]
        public void EncryptString_RoundTripsWithTheCallersKey()
        {
            // The caller supplies a 24-byte key and an 8-byte IV, and the same pair must be used
            // to decrypt.
            byte[] key = Encoding.ASCII.GetBytes("0123456789abcdefghijklmn"), iv = Encoding.ASCII.GetBytes("ivector8");
            string encrypted = "pa$$word".EncryptString(key, iv);

            Assert.NotEqual("pa$$word", encrypted);
            Assert.Equal("pa$$word", Utils.DecryptString(encrypted, key, iv));
            // An empty string encrypts to an empty string.
            Assert.Equal("", "".EncryptString(key, iv));
            // A plain connection string passes through DecryptConnectionString unchanged.
            Assert.Equal("Data Source=db;", Utils.DecryptConnectionString("Data Source=db;"));
            Assert.Throws<FormatException>(() => Utils.DecryptString("not base64!", key, iv));
        }

        [Fact]
        public void DataTypeUtils_MapsTypesBothWays()
        {
            Assert.Equal(SqlDbType.VarChar, DataTypeUtils.ToSqlDbType(typeof(string)));
            Assert.Equal(DbType.Int32, DataTypeUtils.ToDbType(typeof(int)));
            Assert.Equal(typeof(decimal), DataTypeUtils.ToNetType(SqlDbType.Money));
            Assert.Equal(typeof(Guid), DataTypeUtils.ToNetType(DbType.Guid));
            Assert.Equal(SqlDbType.Xml, DataTypeUtils.ToSqlDbType(DbType.Xml));
            Assert.Equal(DbType.Currency, DataTypeUtils.ToDbType(SqlDbType.Money));
            // Types with no mapping, such as char or DbType.UInt32, raise ApplicationException.
            Assert.Throws<ApplicationException>(() => DataTypeUtils.ToDbType(typeof(char)));
            Assert.Throws<ApplicationException>(() => DataTypeUtils.ToSqlDbType(DbType.UInt32));
        }

        [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IWCFServiceClientCallback))]
        public interface IFailingService
        {
            [OperationContract]
            void Fail();
        }

        public class FailingService : IFailingService
        {
            /// <summary>
            /// The exception text holds connection details, which the test expects the client never
            /// to see.
            /// </summary>
            public void Fail() { throw new InvalidOperationException("Connection string: Server=crm"); }
        }

        [Fact]
        public void WCFService_AnswersAServerErrorWithoutItsText()
        {
            using (var manager = new WCFServiceManager<FailingService, IFailingService>("Failing"))
            {
                manager.Start();
                Assert.True(manager.IsStarted);

                // ThrowsAny also accepts subclasses such as FaultException<T>, so the test does
                // not depend on which fault type the host sends.
                var fault = Assert.ThrowsAny<FaultException>(() => WCFServiceClient<IFailingService>.CreateClient("Failing").Fail());
                Assert.DoesNotContain("Server=crm", fault.Message);
            }
        }
    }
}
