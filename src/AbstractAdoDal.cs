using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    /// <summary>
    /// Holds the connection and transaction that the ADO.NET commands of a subclass run on. Each
    /// public method opens its own connection and runs its work in one transaction, so a failure
    /// leaves nothing of that work behind.
    /// </summary>
    public abstract class AbstractAdoDal : IDalEvents
    {
        protected DatabaseInfo dbInfo;
        protected SqlConnection connection;
        protected SqlTransaction transaction;

        protected AbstractAdoDal(DatabaseInfo databaseInfo)
        {
            this.dbInfo = databaseInfo;
        }

        protected abstract bool Execute(AuditEvent evt);

        protected abstract void ExecuteTables();

        protected abstract void ExecuteViews();

        public bool SaveData(IEnumerable<AuditEvent> auditEvents)
        {
            bool retVal = true;
            InTransaction(() =>
            {
                foreach (AuditEvent evt in auditEvents)
                {
                    retVal &= Execute(evt);
                }
            });
            return retVal;
        }

        public void CreateRepository()
        {
            InTransaction(() =>
            {
                ExecuteTables();
                ExecuteViews();
            });
        }

        public bool DataInertionSignal()
        {
            try
            {
                using (SqlConnection signalConnection = new SqlConnection(dbInfo.ConnectionString))
                {
                    signalConnection.Open();
                    return true;
                }
            }
            catch (SqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs work on a new connection inside one transaction. It commits only when work returns;
        /// an exception rolls everything back as the connection closes, and reaches the caller.
        /// </summary>
        private void InTransaction(Action work)
        {
            using (connection = new SqlConnection(dbInfo.ConnectionString))
            {
                connection.Open();
                using (transaction = connection.BeginTransaction())
                {
                    work();
                    transaction.Commit();
                }
            }
        }
    }
}
