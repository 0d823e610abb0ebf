/*
 * Converts among CLR types, ADO.NET DbType values and SQL Server SqlDbType values using one shared
 * table that the static constructor fills once. Each public converter calls a Find overload for
 * its input kind and reads another column from the row it gets back. Find scans the table in
 * insertion order and stops at the first row whose key matches. Because several rows share a key,
 * row order decides the answer, and a key with no row raises ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace PellaRel.Common
{
    public static class DataTypeUtils
    {
        #region fields

        /// <summary>
        /// Each row links one CLR type to one DbType and one SqlDbType; the same key may appear on
        /// several rows.
        /// </summary>
        private struct TypeMapEntry
        {
            public Type Type;
            public DbType DbType;
            public SqlDbType SqlDbType;

            public TypeMapEntry(Type type, DbType dbType, SqlDbType sqlDbType)
            {
                Type = type;
                DbType = dbType;
                SqlDbType = sqlDbType;
            }
        }

        /// <summary>
        /// Written only by the static constructor and read by every lookup afterwards; the order of
        /// rows is part of the behaviour.
        /// </summary>
        static List<TypeMapEntry> typeMap;

        #endregion
        #region public members

        static DataTypeUtils()
        {
            typeMap = new List<TypeMapEntry>();
            typeMap.Add(new TypeMapEntry(typeof(bool), DbType.Boolean, SqlDbType.Bit));
            typeMap.Add(new TypeMapEntry(typeof(byte), DbType.Byte, SqlDbType.TinyInt));
            typeMap.Add(new TypeMapEntry(typeof(byte[]), DbType.Binary, SqlDbType.VarBinary));
            // Only a SqlDbType.Binary lookup reaches this row; typeof(byte[]) and DbType.Binary
            // stop at the VarBinary row above.
            typeMap.Add(new TypeMapEntry(typeof(byte[]), DbType.Binary, SqlDbType.Binary));
            typeMap.Add(new TypeMapEntry(typeof(DateTime), DbType.DateTime, SqlDbType.DateTime));
            // DateTime type lookups stop at the row above, so the Date row is reached only from
            // DbType.Date or SqlDbType.Date.
            typeMap.Add(new TypeMapEntry(typeof(DateTime), DbType.Date, SqlDbType.Date));
            typeMap.Add(new TypeMapEntry(typeof(decimal), DbType.Decimal, SqlDbType.Decimal));
            typeMap.Add(new TypeMapEntry(typeof(decimal), DbType.Currency, SqlDbType.Money));
            typeMap.Add(new TypeMapEntry(typeof(double), DbType.Double, SqlDbType.Float));
            typeMap.Add(new TypeMapEntry(typeof(Guid), DbType.Guid, SqlDbType.UniqueIdentifier));
            typeMap.Add(new TypeMapEntry(typeof(short), DbType.Int16, SqlDbType.SmallInt));
            typeMap.Add(new TypeMapEntry(typeof(int), DbType.Int32, SqlDbType.Int));
            typeMap.Add(new TypeMapEntry(typeof(long), DbType.Int64, SqlDbType.BigInt));
            typeMap.Add(new TypeMapEntry(typeof(object), DbType.Object, SqlDbType.Variant));
            typeMap.Add(new TypeMapEntry(typeof(string), DbType.String, SqlDbType.VarChar));
            // String rows resolve by first match: ToSqlDbType(typeof(string)) and
            // ToSqlDbType(DbType.String) both give VarChar, while ToNetType(SqlDbType.NVarChar)
            // still gives string.
            typeMap.Add(new TypeMapEntry(typeof(string), DbType.String, SqlDbType.NVarChar));
            typeMap.Add(new TypeMapEntry(typeof(string), DbType.Xml, SqlDbType.Xml));
            typeMap.Add(new TypeMapEntry(typeof(string), DbType.String, SqlDbType.Text));
            typeMap.Add(new TypeMapEntry(typeof(string), DbType.String, SqlDbType.NText));
            // Reached only from DbType.AnsiString; ToDbType(SqlDbType.VarChar) stops at the
            // earlier VarChar row and returns DbType.String.
            typeMap.Add(new TypeMapEntry(typeof(string), DbType.AnsiString, SqlDbType.VarChar));
            typeMap.Add(new TypeMapEntry(typeof(float), DbType.Single, SqlDbType.Real));
        }

        #endregion
        #region private members

        static TypeMapEntry Find(Type type)
        {
            // The row is boxed into an object so that null can signal "not found", which the
            // struct itself cannot hold.
            object retValue = null;

            for (int ix = 0; ix < typeMap.Count; ++ix)
            {
                TypeMapEntry entry = (TypeMapEntry)typeMap[ix];
                // Matching uses exact Type equality, so a nullable int or a derived class does not
                // match the int or object rows, and a null type matches nothing and throws.
                if (entry.Type == type)
                {
                    retValue = entry;
                    break;
                }
            }
            if (retValue == null)
            {
                throw new ApplicationException(string.Format("DataTypeUtils: Mapping for Type is not found: \"{0}\".", type));
            }
            return (TypeMapEntry)retValue;
        }
        static TypeMapEntry Find(DbType dbType)
        {
            object retValue = null;
            for (int ix = 0; ix < typeMap.Count; ++ix)
            {
                TypeMapEntry entry = (TypeMapEntry)typeMap[ix];
                if (entry.DbType == dbType)
                {
                    retValue = entry;
                    break;
                }
            }
            if (retValue == null)
            {
                throw new ApplicationException(string.Format("DataTypeUtils: Mapping for DbType is not found: \"{0}\".", dbType));
            }
            return (TypeMapEntry)retValue;
        }
        static TypeMapEntry Find(SqlDbType sqlDbType)
        {
            object retValue = null;
            for (int ix = 0; ix < typeMap.Count; ++ix)
            {
                TypeMapEntry entry = (TypeMapEntry)typeMap[ix];
                if (entry.SqlDbType == sqlDbType)
                {
                    retValue = entry;
                    break;
                }
            }
            if (retValue == null)
            {
                throw new ApplicationException(string.Format("DataTypeUtils: Mapping for SqlDbType is not found: \"{0}\".", sqlDbType));
            }
            return (TypeMapEntry)retValue;
        }

        #endregion
        #region user members

        /// <summary>
        /// Example: DbType.Currency finds the Money row and returns decimal.
        /// </summary>
        public static Type ToNetType(DbType dbType)
        {
            return Find(dbType).Type;
        }
        public static Type ToNetType(SqlDbType sqlDbType)
        {
            return Find(sqlDbType).Type;
        }
        public static DbType ToDbType(Type type)
        {
            return Find(type).DbType;
        }
        /// <summary>
        /// Example: SqlDbType.NText returns DbType.String and SqlDbType.Xml returns DbType.Xml.
        /// </summary>
        public static DbType ToDbType(SqlDbType sqlDbType)
        {
            return Find(sqlDbType).DbType;
        }
        public static SqlDbType ToSqlDbType(Type type)
        {
            return Find(type).SqlDbType;
        }
        public static SqlDbType ToSqlDbType(DbType dbType)
        {
            return Find(dbType).SqlDbType;
        }

        #endregion
    }
}
