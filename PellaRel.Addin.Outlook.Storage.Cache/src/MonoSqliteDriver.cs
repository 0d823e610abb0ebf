using NHibernate.Driver;

namespace PellaRel.Addin.Outlook.Storage.Cache
{
	/// <summary>
	/// NHibernate driver for the SQLite provider of Mono (Mono.Data.Sqlite), loaded at run time
	/// by name.
	/// </summary>
	public class MonoSqliteDriver : ReflectionBasedDriver
	{
		public MonoSqliteDriver()
			: base("Mono.Data.Sqlite", "Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand")
		{
		}

		public override bool UseNamedPrefixInSql => true;

		public override bool UseNamedPrefixInParameter => true;

		public override string NamedPrefix => "@";

		public override bool SupportsMultipleOpenReaders => false;
	}
}
