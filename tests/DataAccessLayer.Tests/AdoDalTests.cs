/*
 * Checks AdoDal against one StandIn that all tests of the class share. Each test therefore first
 * runs CreateRepository, which must leave an existing schema as it is. Each test also picks its
 * own rows by ObjectName, so rows saved by other tests don't count.
 */
using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DataAccessLayer.Tests
{
    public class AdoDalTests : IClassFixture<StandIn>
    {
        readonly StandIn standIn;
        readonly AdoDal dal;

        public AdoDalTests(StandIn standIn)
        {
            this.standIn = standIn;
            dal = new AdoDal(new DatabaseInfo { ConnectionString = standIn.ConnectionString, TableName = "tblEvent_UA_Tha" });
        }

        /// <summary>
        /// Lists every table and view, but only the indexes whose names start with Clust, in
        /// ordinal order. The expected array must be sorted the same way: uppercase names come
        /// before lowercase ones, and a name comes before any longer name it prefixes.
        /// </summary>
        List<string> Catalog() => standIn.Query("SELECT [name] FROM sys.tables UNION ALL SELECT [name] FROM sys.views UNION ALL SELECT [name] FROM sys.indexes WHERE [name] LIKE @p", "Clust%")
            .Select(row => (string)row[0]).OrderBy(name => name, StringComparer.Ordinal).ToList();

        [Fact]
        public void CreateRepositoryMakesTheSchemaOnceAndASecondRunChangesNothing()
        {
            dal.CreateRepository();
            var catalog = Catalog();
            Assert.Equal(new[] { "ClustIndex-tblEvent_UA-_When", "ClustIndex-tblEvent_UA_Tha-_When", "tblComponentName_UA", "tblComponentType_UA", "tblEvent_UA", "tblEvent_UA_Tha",
                "tblObjectType_UA", "tblOperation_UA", "tblSeverity_UA", "tblUser_UA", "viewEvent_UA" }, catalog);
            dal.CreateRepository();
            Assert.Equal(catalog, Catalog());
        }

        [Fact]
        public void SaveDataStoresOneRowPerEventWithNullsAsEmptyStrings()
        {
            dal.CreateRepository();
            // The 500 ms part is exactly 150 three-hundredths of a second, so it reads back equal
            // even at datetime's 1/300-second resolution.
            var when = new DateTime(2024, 5, 6, 7, 8, 9, 500);
            Assert.True(dal.SaveData(new List<AuditEvent>
            {
                new AuditEvent { Component = "AD", ObjectName = "saved", ObjectType = "user", Who = "admin", When = when, Operation = "Create", What = "created", Where = "dc1", Severity = "High", ServerName = "srv1" },
                new AuditEvent { Component = "FS", ObjectName = "saved", When = when.AddDays(1) },
            }));

            var rows = standIn.Query("SELECT [Component], [ObjectType], [Who], [_When], [Operation], [What], [_Where], [Severity], [ServerName] FROM [tblEvent_UA_Tha] WHERE [ObjectName] = @p ORDER BY [Id]", "saved");
            Assert.Equal(2, rows.Count);
            Assert.Equal(new object[] { "AD", "user", "admin", when, "Create", "created", "dc1", "High", "srv1" }, rows[0]);
            Assert.Equal(new object[] { "FS", "", "", when.AddDays(1), "", "", "", "", "" }, rows[1]);
        }

        [Fact]
        public void SaveDataLeavesNoRowOfABatchThatFails()
        {
            dal.CreateRepository();
            var events = new List<AuditEvent>
            {
                new AuditEvent { ObjectName = "rolled back", When = new DateTime(2024, 1, 1) },
                new AuditEvent { ObjectName = "rolled back" },
            };
            // The second event leaves When at DateTime.MinValue. The test expects the whole call
            // to throw and nothing of the first event to remain.
            Assert.ThrowsAny<Exception>(() => dal.SaveData(events));
            Assert.Empty(standIn.Query("SELECT [Id] FROM [tblEvent_UA_Tha] WHERE [ObjectName] = @p", "rolled back"));
        }

        [Fact]
        public void DataInertionSignalTellsWhetherTheDatabaseOpens()
        {
            Assert.True(dal.DataInertionSignal());
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, and stopping the listener at once leaves
            // that port with nothing listening. The connection below is then refused, and
            // DataInertionSignal returns false within the three-second timeout.
            int closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var nowhere = new AdoDal(new DatabaseInfo { ConnectionString = $"Data Source=127.0.0.1,{closedPort};Initial Catalog=AuditDb;User ID=sa;Password=standin;Encrypt=False;Connect Timeout=3" });
            Assert.False(nowhere.DataInertionSignal());
        }
    }
}
