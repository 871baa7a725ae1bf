using SqlServerStandIn;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace DataAccessLayer.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free loopback port with a database file of its own, for one test class.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        readonly string file = Path.Combine(Path.GetTempPath(), "standin_" + Guid.NewGuid().ToString("N") + ".sqlite");
        readonly StandInServer server;

        public StandIn()
        {
            server = new StandInServer(0, "AuditDb", file);
            server.Start();
            ConnectionString = $"Data Source=127.0.0.1,{server.Port};Initial Catalog=AuditDb;User ID=sa;Password=standin;Encrypt=False";
        }

        public string ConnectionString { get; }

        /// <summary>
        /// The rows of sql, run with its one parameter @p.
        /// </summary>
        public List<object[]> Query(string sql, string parameter = "")
        {
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@p", parameter);
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        public void Dispose()
        {
            server.Stop();
            File.Delete(file);
        }
    }
}
