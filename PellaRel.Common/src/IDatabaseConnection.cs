namespace PellaRel.Common {
    using System;

    /// <summary>
    /// Implementations are created by ConnectionManager through a parameterless constructor, then
    /// Init is called with the connection string.
    /// </summary>
    public interface IDatabaseConnection : IDisposable
    {
		bool IsOpened { get; }

        string ServerName { get; }
        string DatabaseName { get; }
        string DatabaseGuid { get; set; }

        void Init(string connectionString);

		void Open();
		void Close();

        /// <summary>
        /// Creates and returns a transaction object for this connection.
        /// </summary>
        IDatabaseTransaction GetTransaction();

        /// <summary>
        /// Returns string with connection information for creating separate connection based on this object instance
        /// (with method ConnectionManager.CreateConnectionBySettings).
        /// Usage: 
        /// 1. Get 'ConnectionInformation' of this instance.
        /// 2. Call ConnectionManager.CreateConnectionBySettings with the information. In other words: conn2 = ConnectionManager.CreateConnectionBySettings(conn1.GetConnectionInformation(), conn1.GetType()).
        /// NOTE. These are different connections even if the databases are the same.
        /// </summary>
        string GetConnectionInformation();
    }
}
