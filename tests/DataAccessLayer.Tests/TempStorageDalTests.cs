/*
 * Checks that CreateRepository creates the folder, and that SaveData writes a whole batch as one
 * XML file in the folder. The file must deserialize with XmlSerializer into an equal
 * List<AuditEvent>. The second event leaves fields unset, which checks that they read back as
 * null.
 */
using DataAccessLayer;
using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace DataAccessLayer.Tests
{
    public class TempStorageDalTests
    {
        [Fact]
        public void SaveDataWritesTheBatchAsOneXmlFileInsideTheFolder()
        {
            // A GUID gives a new folder on each run, so files left by other runs can't break
            // Assert.Single.
            string folder = Path.Combine(Path.GetTempPath(), "TempStorageDalTests_" + Guid.NewGuid().ToString("N"));
            TempStorageDal dal = new TempStorageDal(folder);
            dal.CreateRepository();
            Assert.True(Directory.Exists(folder));

            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
            var events = new List<AuditEvent>
            {
                new AuditEvent { Component = "AD", ObjectName = "jdoe", ObjectType = "user", Who = "admin", When = when, Operation = "Create", What = "created", Where = "dc1", Severity = "High", ServerName = "srv1" },
                new AuditEvent { Component = "FS", ObjectName = "a.txt", Who = "bob", When = when.AddHours(1), Operation = "Delete" },
            };
            Assert.True(dal.SaveData(events));

            // Fails if the batch was split across several files or if no file matches the name
            // pattern.
            string file = Assert.Single(Directory.GetFiles(folder, "Lepide_*.xml"));
            List<AuditEvent> read;
            using (var reader = File.OpenRead(file))
            {
                // Reading with XmlSerializer over List<AuditEvent> requires the file to be that
                // exact serialized list type.
                read = (List<AuditEvent>)new XmlSerializer(typeof(List<AuditEvent>)).Deserialize(reader);
            }
            Assert.Equal(2, read.Count);
            Assert.Equal(new[] { "AD", "jdoe", "user", "admin", "Create", "created", "dc1", "High", "srv1" },
                new[] { read[0].Component, read[0].ObjectName, read[0].ObjectType, read[0].Who, read[0].Operation, read[0].What, read[0].Where, read[0].Severity, read[0].ServerName });
            Assert.Equal(when, read[0].When);
            Assert.Equal(new[] { "FS", "a.txt", "bob", "Delete" }, new[] { read[1].Component, read[1].ObjectName, read[1].Who, read[1].Operation });
            // ObjectType was never set, so after the round trip it must be null, not an empty
            // string.
            Assert.Null(read[1].ObjectType);
            Assert.Equal(when.AddHours(1), read[1].When);
            Assert.True(dal.DataInertionSignal());
            // This cleanup runs only when every assert above has passed.
            Directory.Delete(folder, true);
        }
    }
}
