/*
 * Tests the data access classes against one database shared by all tests in the class through the
 * StandIn fixture. Each lookup DAL must write to and read from its own table and column. Events
 * saved with lookup ids must read back as text through AuditEventDal. Flat events written by
 * AdoDal and by EventThaDal must be searched alike. The database is not emptied between tests, so
 * each test picks out its own rows by distinctive names or markers and never assumes a table is
 * empty.
 */
using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DataAccessLayer.Tests
{
    public class EntitiesTests : IClassFixture<StandIn>
    {
        readonly StandIn standIn;
        readonly string cs;

        public EntitiesTests(StandIn standIn)
        {
            this.standIn = standIn;
            cs = standIn.ConnectionString;
            // The flat table must exist before the third test writes to it; xUnit builds a new
            // class instance for each test, so this runs before every test.
            new AdoDal(new DatabaseInfo { ConnectionString = cs, TableName = "tblEvent_UA_Tha" }).CreateRepository();
        }

        /// <summary>
        /// Each entry pairs a DAL factory with the table and column that DAL is expected to use. An
        /// entry's index is the lookup number passed to AddLookup. The view test depends on this
        /// order: ids[0] to ids[5] go to ComponentTypeId, ObjectTypeId, UserId, OperationId,
        /// SeverityId and ServerNameId.
        /// </summary>
        static readonly (Func<string, EfDal<SampleTable>> Create, string Table, string Column)[] Lookups =
        {
            (cs => new ComponentDal(cs), "tblComponentType_UA", "ComponentType"),
            (cs => new ObjectTypeDal(cs), "tblObjectType_UA", "ObjectType"),
            (cs => new UserDal(cs), "tblUser_UA", "UserName"),
            (cs => new OperationDal(cs), "tblOperation_UA", "Operation"),
            (cs => new SeverityDal(cs), "tblSeverity_UA", "Severity"),
            (cs => new ComponentNameDal(cs), "tblComponentName_UA", "ComponentName"),
        };

        /// <summary>
        /// Returns row.Id read after Save, so the view test needs Save to fill in the generated key
        /// before it can use it as a foreign key.
        /// </summary>
        int AddLookup(int lookup, string name)
        {
            using var dal = Lookups[lookup].Create(cs);
            var row = new SampleTable { Name = name };
            dal.Add(row);
            dal.Save();
            return row.Id;
        }

        [Fact]
        public void EachLookupContextStoresAndSearchesItsOwnTableAndColumn()
        {
            for (int lookup = 0; lookup < Lookups.Length; lookup++)
            {
                var (create, table, column) = Lookups[lookup];
                // Prefixing the name with the table name lets the StartsWith filter skip rows
                // other tests added to the same table; for tblUser_UA the names are "tblUser_UA
                // one" and "tblUser_UA two".
                AddLookup(lookup, table + " one");
                AddLookup(lookup, table + " two");
                using var dal = create(cs);
                Assert.Equal(new[] { table + " one", table + " two" }, dal.Search().Where(s => s.Name.StartsWith(table)).OrderBy(s => s.Id).Select(s => s.Name).ToArray());
                // Raw SQL checks that exactly two rows in that table and column match "table %".
                // This shows the DAL used the expected mapping and did not just round-trip through
                // itself.
                Assert.Equal(2, (int)standIn.Query($"SELECT COUNT(*) FROM [{table}] WHERE [{column}] LIKE @p", table + " %")[0][0]);
            }
        }

        [Fact]
        public void EventsSavedWithLookupIdsReadBackAsTextThroughTheView()
        {
            // Adds one row per lookup, named "view 0" to "view 5".
            int[] ids = Enumerable.Range(0, Lookups.Length).Select(lookup => AddLookup(lookup, "view " + lookup)).ToArray();
            var when = new DateTime(2024, 3, 4, 5, 6, 7);
            using (var events = new EventDal(cs))
            {
                events.Add(new MainEvent { ComponentTypeId = ids[0], ObjectTypeId = ids[1], UserId = ids[2], OperationId = ids[3], SeverityId = ids[4], ServerNameId = ids[5], ObjectName = "viewed", _When = when, What = "changed", _Where = "dc1" });
                // ComponentTypeId -1 matches no lookup row, and OperationId and SeverityId are
                // left unset, so the view must give null Component and Operation.
                events.Add(new MainEvent { ComponentTypeId = -1, ObjectTypeId = ids[1], UserId = ids[2], ServerNameId = ids[5], ObjectName = "viewed", _When = when.AddMinutes(1) });
                events.Save();
            }

            using var audit = new AuditEventDal(cs);
            var read = audit.Search().Where(e => e.ObjectName == "viewed").OrderBy(e => e.Id).ToList();
            Assert.Equal(2, read.Count);
            Assert.Equal(new[] { "view 0", "view 1", "view 2", "view 3", "view 4", "view 5", "changed", "dc1" },
                new[] { read[0].Component, read[0].ObjectType, read[0].Who, read[0].Operation, read[0].Severity, read[0].ServerName, read[0].What, read[0].Where });
            Assert.Equal(when, read[0].When);
            Assert.Null(read[1].Component);
            Assert.Equal(when.AddMinutes(1), read[1].When);
            Assert.Null(read[1].Operation);

            using var back = new EventDal(cs);
            // The -1 marker finds the second event again; its unset nullable ids must stay null
            // rather than turn into 0.
            var unset = Assert.Single(back.Search().Where(e => e.ComponentTypeId == -1).ToList());
            Assert.Equal(new int?[] { null, null, null }, new int?[] { unset.OperationId, unset.SeverityId, unset.Reserved1 });
        }

        [Fact]
        public void FlatEventsFromAdoDalAndEventThaDalAreSearchedTheSameWay()
        {
            var when = new DateTime(2024, 7, 8, 9, 10, 11);
            // When and Where on this AuditEvent are expected to come back as _When and _Where
            // through EventThaDal.
            new AdoDal(new DatabaseInfo { ConnectionString = cs, TableName = "tblEvent_UA_Tha" })
                .SaveData(new List<AuditEvent> { new AuditEvent { Component = "AD", Who = "flat", When = when, Where = "dc2" } });
            using (var add = new EventThaDal(cs))
            {
                add.Add(new MainEventTha { Component = "FS", Who = "flat", _When = when.AddHours(1), AER_NorAlert_Status = "sent" });
                add.Save();
            }

            using var dal = new EventThaDal(cs);
            // Who "flat" picks out this test's rows; ordering by _When puts the AdoDal row first,
            // because the other row is one hour later.
            var read = dal.Search().Where(e => e.Who == "flat").OrderBy(e => e._When).ToList();
            Assert.Equal(new[] { "AD", "FS" }, read.Select(e => e.Component));
            Assert.Equal(new[] { when, when.AddHours(1) }, read.Select(e => e._When));
            Assert.Equal("dc2", read[0]._Where);
            Assert.Equal("sent", read[1].AER_NorAlert_Status);
        }
    }
}
