// A short run of the library's public classes against a database, such as the SQL Server stand-in.
// Arguments: the connection string, and the folder for TempStorageDal.
using DataAccessLayer;
using ParserInterfaces;

// Runs the library's main paths in order. AdoDal makes the schema and stores two events,
// OperationDal adds and lists operation names, AuditEventDal reads viewEvent_UA back, and
// TempStorageDal writes the same events to an XML file. The first argument is required, because
// without it args[0] throws.
string connectionString = args[0];
// Without a second argument the XML goes to an AuditEvents folder under the user's temp path.
string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "AuditEvents");

var ado = new AdoDal(new DatabaseInfo { ConnectionString = connectionString, TableName = "tblEvent_UA_Tha" });
ado.CreateRepository();
Console.WriteLine("DataInertionSignal: " + ado.DataInertionSignal());
var events = new List<AuditEvent>
{
    new AuditEvent { Component = "Active Directory", ObjectName = "jdoe", ObjectType = "user", Who = "admin", When = DateTime.Now, Operation = "Create", What = "User created", Where = "dc1", Severity = "High", ServerName = "srv1" },
    new AuditEvent { Component = "File Server", ObjectName = "report.docx", ObjectType = "file", Who = "jdoe", When = DateTime.Now, Operation = "Delete", Where = "fs1", Severity = "Low", ServerName = "srv2" },
};
Console.WriteLine("SaveData into tblEvent_UA_Tha: " + ado.SaveData(events));

using (var operations = new OperationDal(connectionString))
{
    operations.Add(new SampleTable { Name = "Create" });
    operations.Add(new SampleTable { Name = "Delete" });
    operations.Save();
    foreach (var operation in operations.Search())
    {
        Console.WriteLine($"Operation {operation.Id}: {operation.Name}");
    }
}

using (var auditEvents = new AuditEventDal(connectionString))
{
    var read = auditEvents.Search().ToList();
    Console.WriteLine($"viewEvent_UA holds {read.Count} events");
    foreach (var e in read)
    {
        Console.WriteLine($"Event {e.Id}: {e.When} {e.Who} {e.Operation} {e.ObjectName} on {e.ServerName}");
    }
}

var temp = new TempStorageDal(folder);
temp.CreateRepository();
temp.SaveData(events);
// Picks the most recently written Lepide_*.xml in the folder; Last throws if the folder holds no
// such file.
Console.WriteLine("XML file written: " + Directory.GetFiles(folder, "Lepide_*.xml").OrderBy(File.GetLastWriteTimeUtc).Last());
