namespace PellaRel.Common {
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Collections.Generic;

    /// <summary>
    /// Query methods take a query text followed by parameter objects for it.
    /// </summary>
    public interface IDatabaseTransaction : IDisposable {
        int CommandTimeout              { get; set; }   // CommandTimeout is the time (in seconds) for a query should execute inside a SQL server before it's aborted and an exception is thrown
        bool IsValid                    { get; }
        bool InTransaction              { get; }
        bool IsExplicitTransactionStarted { get; }      // True if instance "IsStarted" (Start() was called after the creation of Transaction). False for 'implicit' transactions
        bool IsDisposed                 { get; }

        void Start();
        // WARNING:
        // Important note: If the Transactions isn't "sliding" then after Commit is called Transaction remains started and therefore changes isn't commited until Commit is
        // called second time.
        // If the Transaction is "sliding" then after Commit is called the transaction is closed and a new one is started instead.
        void Commit();
        /// <summary>
        /// The action receives this transaction and runs after a commit.
        /// </summary>
        void ScheduleActionAfterCommit(Action<IDatabaseTransaction> scheduledAction);
        void Rollback();
        /// <summary>
        /// Returns a row count for the filled table.
        /// </summary>
        int FillDataTableFromQuery(DataTable table, string query, params object[] parameters);
        DataSet GetDataSetFromQuery(string query, params object[] parameters);
        DataTable GetDataTableFromQuery(string query, params object[] parameters);
        DataRow GetDataRowFromQuery(string query, params object[] parameters);
        // Get DataRow object from simple query. If the query returns no rows then null is returned.
        // If the query returns more than 1 row then exception is thrown.
        object GetScalarFromQuery(string query, params object[] parameters);
        /// <summary>
        /// The caller must dispose the result, which also disposes the command behind the reader.
        /// </summary>
        TeDbDataReader GetDataReaderFromQuery(string query, params object[] parameters);
        int ExecuteQuery(string query, params object[] parameters);
        /// <summary>
        /// WARNING: Commits the transaction even if 'Start' was called. This is for Sqlite or SqlServer optimization where too long transactions are forbidden, like 'CREATE index ...'.
        /// </summary>
        void ExecuteQueryWithoutTransaction(string query);
        /// <summary>
        /// Executes the stored procedure 'storedProcedureName' with 'parameters' and the output parameters 'outputParameters'.
        /// </summary>
        object ExecuteStoredProcedure(string storedProcedureName, List<SqlParameter> outputParameters, params object[] parameters);
        object ExecuteStoredProcedure(string storedProcedureName, params object[] parameters);
        int TableInsert(string tableName, params object[] parameters);
        /// <summary>
        /// Returns the generated key value of the inserted row.
        /// </summary>
        object TableInsertAutoInc(string tableName, params object[] parameters);
        /// <summary>
        /// Updates row(s) in 'tableName' with specified 'parameters' according record(s) constructed by 'whereClause' and 'params Objects'.
        /// Simple example:
        /// myTransaction.TableUpdate(
        ///     "ATTRIBUTES",
        ///     "WHERE ATTRIBUTE_ID>@attributeId AND INSTANCE_ID=@instanceId",
        ///     DBParam.New("ATTRIBUTE_VALUE", attributeValue),
        ///     DBParam.New("attributeId", attributeId),
        ///     DBParam.New("instanceId", instanceId)
        /// );
        /// Attribute 'attributeValue' will be set to rows with 'ATTRIBUTE_ID' greater than 'attributeId' and 'INSTANCE_ID' equal to 'instanceId'
        /// </summary>
        int TableUpdate(string tableName, string whereClause, params object[] parameters);
        /// <summary>
        /// Takes a where clause and parameters the same way as TableUpdate.
        /// </summary>
        int TableMerge(string tableName, string whereClause, params object[] parameters);
        int TableDelete(string tableName, string whereClause, params object[] parameters);
        /// <summary>
        /// Copies every row of the table into the destination table in one operation.
        /// </summary>
        void DoBulkCopy(string destinationTableName, DataTable table);

        string GetDatabaseName();
    }
}
