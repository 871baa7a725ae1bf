using SqlServerStandIn;
using System;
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

        public void Dispose()
        {
            server.Stop();
            File.Delete(file);
        }
    }
}
