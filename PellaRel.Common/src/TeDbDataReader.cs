/*
 * Wraps a data reader together with the command that produced it, so one Dispose releases both,
 * the reader first and then the command.
 */
namespace PellaRel.Common {
    using System.Data.Common;

    public class TeDbDataReader : System.IDisposable {
        private DbCommand command;
        public DbDataReader DataReader { get; private set; }

        public TeDbDataReader(DbDataReader dataReader, DbCommand command) {
            this.DataReader = dataReader;
            this.command = command;
        }
                
        /// <summary>
        /// Fields are set to null after disposal, so a repeated call returns at once.
        /// </summary>
        public void Dispose() {
            if ((DataReader == null) && (command == null)) {
                return;
            }

            if (DataReader != null) {
                DataReader.Dispose();
                DataReader = null;
            }

            if (command != null) {
                command.Dispose();
                command = null;
            }
        }
    }
}
